/*
 * Holds one static table that binds each EntityType value to its localized label and to the SQL
 * table and id column that store it. EntityTypeLabels and EntityTypeSQLBindings answer lookups by
 * scanning this table in a linear pass. Lookups by type throw for a type with no binding, while
 * lookup by label name falls back to EntityType._Unknown. Several types share a table (User and
 * Contact use "Users", Account and Team use "BusinessUnit"), so a table name does not identify a
 * single type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Simple domain object that stores binding between datatype enum value , type label and type datatable/column.
    /// </summary>
    public class EntityBinding
    {
        /// <summary>
        /// Private ctor.
        /// </summary>
        private EntityBinding(EntityType type, ILabel label, string table, string column)
        {
            // The constructor is private, so only the static table creates bindings, but the
            // public setters still let callers change an entry after creation.
            EntityType = type;
            EntityTypeLabel = label;
            EntitySQLTable = table;
            EntitySQLColumn = column;
        }

         public static EntityBinding[] AllBindings
        {
            // Returns the shared array itself, so writing to an element changes every later
            // lookup. The lookups in this file compare EntityType values and never index the array
            // by position.
            get { return allBindings; }
        }

        public EntityType EntityType { get; set; }
        public ILabel EntityTypeLabel { get; set; }
        public string EntitySQLTable { get; set; }
        public string EntitySQLColumn { get; set; }

        ///
        /// IMPORTANT : Binding must be added in the same order as EntityTypes enum is ordered.
        ///

        private static EntityBinding[] allBindings =
        {
                                     new EntityBinding(HelpDesk.EntityType.Incident, EntityTypeLabels.Incident, "Incident", "IncidentID" ),
                                     new EntityBinding(HelpDesk.EntityType.User, EntityTypeLabels.User, "Users", "UserID"),
                                     new EntityBinding(HelpDesk.EntityType.Workorder, EntityTypeLabels.Workorder, "WorkOrder", "WorkOrderID"),
                                     new EntityBinding(HelpDesk.EntityType.Account, EntityTypeLabels.Account, "BusinessUnit", "BusinessUnitID" ),
                                     new EntityBinding(HelpDesk.EntityType.AccountTemplate, EntityTypeLabels.AccountTemplate, "BusinessUnitTemplate", "BusinessUnitTemplateID" ),
                                     new EntityBinding(HelpDesk.EntityType.Category, EntityTypeLabels.Category, "Category", "CategoryID" ),
                                     new EntityBinding(HelpDesk.EntityType.ClosureClassification, EntityTypeLabels.ClosureClassification, "ClosureClassification", "ClosureClassificationID" ),
                                     new EntityBinding(HelpDesk.EntityType.Contact, EntityTypeLabels.Contact, "Users", "UserID" ),
                                     new EntityBinding(HelpDesk.EntityType.ContactTemplate, EntityTypeLabels.ContactTemplate, "UserTemplate", "UserTemplateID" ),
                                     new EntityBinding(HelpDesk.EntityType.EmailAccount, EntityTypeLabels.EmailAccount, "EmailAccounts", "ID" ),
                                     new EntityBinding(HelpDesk.EntityType.IncidentTemplate, EntityTypeLabels.IncidentTemplate, "IncidentTemplate", "IncidentTemplateID" ),
                                     new EntityBinding(HelpDesk.EntityType.Document, EntityTypeLabels.Document, "Document", "ID" ),
                                     new EntityBinding(HelpDesk.EntityType.Origin, EntityTypeLabels.Origin, "IncidentOrigin", "IncidentOriginID" ),
                                     new EntityBinding(HelpDesk.EntityType.Role, EntityTypeLabels.Role, "Role", "RoleID" ),
                                     new EntityBinding(HelpDesk.EntityType.ServiceLevelAgreement, EntityTypeLabels.ServiceLevelAgreement, "SLA", "SLAID" ),
                                     new EntityBinding(HelpDesk.EntityType.ServiceLevel, EntityTypeLabels.ServiceLevel, "ServiceLevel", "ServiceLevelID" ),
                                     new EntityBinding(HelpDesk.EntityType.Service, EntityTypeLabels.Service, "Service", "ServiceID" ),
                                     new EntityBinding(HelpDesk.EntityType.Team, EntityTypeLabels.Team, "BusinessUnit", "BusinessUnitID" ),
                                     new EntityBinding(HelpDesk.EntityType.TeamTemplate, EntityTypeLabels.TeamTemplate, "BusinessUnitTemplate", "BusinessUnitTemplateID" ),
                                     new EntityBinding(HelpDesk.EntityType.UserTemplate, EntityTypeLabels.UserTemplate, "UserTemplate", "UserTemplateID" ),
                                     new EntityBinding(HelpDesk.EntityType.WorkorderTemplate, EntityTypeLabels.WorkorderTemplate, "WorkOrderTemplate", "WorkOrderTemplateID" ),
                                     new EntityBinding(HelpDesk.EntityType.EmailTemplate, EntityTypeLabels.EmailTemplate, "EmailTemplate", "EmailTemplateID" ),
                                     new EntityBinding(HelpDesk.EntityType.EmailNotification, EntityTypeLabels.EmailNotification, "EmailNotifications", "ID"),
                                 };
    }


    public class EntityTypeLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// Each label pairs a default text with a fixed GUID through WithGuid, and GetByName
        /// matches against the label's ToString() result.
        /// </summary>
        public static readonly ILabel Incident = Label("Incident").WithGuid("{EFFDFE12-71BC-463E-BF50-B7DE7F57C40A}");
        public static readonly ILabel User = Label("User").WithGuid("{821E3E54-99CA-4C17-8D6E-DCE83604B3AC}");
        public static readonly ILabel Workorder = Label("Work order").WithGuid("{3FE0AD09-4591-4730-9F3A-D24CDA55F240}");
        public static readonly ILabel Account = Label("Account").WithGuid("{CE96953C-5EFF-4684-9533-858CA40633DA}");
        public static readonly ILabel AccountTemplate = Label("Account template").WithGuid("{4C4F3F4E-0B26-41ce-A8E8-647EB73662C4}");
        public static readonly ILabel Category = Label("Category").WithGuid("{C1E52AE8-8500-4dd2-9A0A-84E23E5ED749}");
        public static readonly ILabel ClosureClassification = Label("Closure classification").WithGuid("{27D24E8B-4C9F-4f12-A371-5406D821CC2B}");
        public static readonly ILabel Contact = Label("Contact").WithGuid("{0E56F11A-6D66-4d09-9930-34413BC23EF6}");
        public static readonly ILabel ContactTemplate = Label("Contact Template").WithGuid("{1BD8B85B-5E1A-4870-87D2-DCC4F78AA6AC}");
        public static readonly ILabel EmailAccount = Label("Email account").WithGuid("{D5FC51DF-1FB9-44de-92BB-9EAE9A3A8BCF}");
        public static readonly ILabel IncidentTemplate = Label("Incident template").WithGuid("{156FA700-8A3A-413c-818D-AB90EBCB02A7}");
        public static readonly ILabel Document = Label("Document").WithGuid("{CFD2390D-F5DC-4a66-B11A-7E1D7D324642}");
        public static readonly ILabel Origin = Label("Origin").WithGuid("{79FF6236-7763-44f2-A983-5B61147CB6C8}");
        public static readonly ILabel Role = Label("Role").WithGuid("{8F8E94F0-C315-4173-A732-C600B1131E72}");
        public static readonly ILabel ServiceLevelAgreement = Label("Service level agreement").WithGuid("{78C9E141-3597-4336-A0A9-E491DB678034}");
        public static readonly ILabel ServiceLevel = Label("Service level").WithGuid("{B2A77A5B-D8D8-4ec3-A3AF-B9ACB6334BA8}");
        public static readonly ILabel Service = Label("Service").WithGuid("{6B9C4C7E-4315-4eb2-9BA9-3C155845350F}");
        public static readonly ILabel Team = Label("Team").WithGuid("{7166A261-00F5-4268-9CFD-FE0018A34E9F}");
        public static readonly ILabel TeamTemplate = Label("Team template").WithGuid("{10F4A785-EA04-43fb-8DDB-C95898F07D9D}");
        public static readonly ILabel UserTemplate = Label("User template").WithGuid("{B2EECA46-EF1C-45a3-A57D-2C5F6B84B9BF}");
        public static readonly ILabel WorkorderTemplate = Label("Workorder template").WithGuid("{081B0D9F-6BAD-4983-B33F-A7532132A5B8}");
        public static readonly ILabel EmailTemplate = Label("Email template").WithGuid("{8CB9BB30-5767-49db-92BB-4C8EF4B330F4}");
        public static readonly ILabel EmailNotification = Label("Email notification").WithGuid("{656162A8-FB74-480C-ACBB-804D819AA4E3}");

        /// <summary>
        /// The first binding with the same EntityType wins. A type with no binding, _Unknown
        /// included, throws a plain Exception.
        /// </summary>
        public static ILabel GetLabel(EntityType value)
        {
            foreach (var binding in EntityBinding.AllBindings)
            {
                if (binding.EntityType == value)
                {
                    return binding.EntityTypeLabel;
                }
            }

            throw new Exception("Unknown type given");
        }

        //NOTE : This method's success depends on proper labels - if this is not sufficient , change it to work with plain keys both in Labels and Enum.
        public static EntityType GetByName( string name )
        {
            // Compares case-insensitively after ToLower on both sides. For example, if the
            // Workorder label renders as "Work order", then "WORK ORDER" returns
            // EntityType.Workorder. A null name throws NullReferenceException.
            foreach (var binding in EntityBinding.AllBindings)
            {
                if (binding.EntityTypeLabel.ToString().ToLower() == name.ToLower())
                {
                    return binding.EntityType;
                }
            }
            // Unlike GetLabel, an unknown name does not throw; it returns the _Unknown sentinel.
            return EntityType._Unknown;
        }
    }

    public class EntityTypeSQLBindings
    {
        /// <summary>
        /// For shared tables such as "BusinessUnit", the result alone cannot tell Account rows from
        /// Team rows.
        /// </summary>
        public static string GetTableBindingFor(EntityType type)
        {
            foreach (var binding in EntityBinding.AllBindings)
            {
                if (binding.EntityType == type)
                {
                    return binding.EntitySQLTable;
                }
            }

            throw new Exception("Unknown type given");
        }

        /// <summary>
        /// Some bindings use the generic "ID" column, for example EmailAccount, Document and
        /// EmailNotification.
        /// </summary>
        public static string GetTableIDColumnFor(EntityType type)
        {
            foreach (var binding in EntityBinding.AllBindings)
            {
                if (binding.EntityType == type)
                {
                    return binding.EntitySQLColumn;
                }
            }

            throw new Exception("Unknown type given");
        }

        /// <summary>
        /// The list comes from the enum, not from the bindings table, so a type missing from the
        /// table still appears here and makes GetTableBindingFor or GetTableIDColumnFor throw for
        /// it.
        /// </summary>
        public static EntityType[] GetAllTypes()
        {
            List<EntityType> res = new List<EntityType>(from val in (EntityType[]) Enum.GetValues(typeof (EntityType))
                                                        select val);
            // List.Remove removes only the first occurrence, and does nothing if _Unknown is
            // absent.
            res.Remove(EntityType._Unknown);//remove unknown type
            return res.ToArray();
        }
    }
}
