/*
 * Imports users from a CSV stream whose first row holds column headers. Each record runs in its
 * own transaction. The user is found or created from the column whose translated name is Username,
 * every translated column is written onto it, and it is validated before being added and
 * committed. A record that fails validation or throws is described in the returned message list,
 * and the loop carries on with the next record. Dispose closes the stream given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LumenWorks.Framework.IO.Csv;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk.ImportExport
{
    public class ImportUsersFromFile : ImportUsers, IDisposable
    {
        /// <summary>
        /// Dispose closes this stream, so it must stay open until Import has finished.
        /// </summary>
        public ImportUsersFromFile(Stream stream, UserPropertyTranslator translator)
        {
            _translation = translator;
            _stream = stream;
        }

        public List<string> Import(ContactTemplate contactTemplate)
        {
            Logger.Info(this, "Started importing users from CVS file using stream: [{0}] and using contact template with ID: [{1}]",
               _stream, contactTemplate.ID);

            var result = new List<string>();
            // The CVS file may contain headers that are not consumed and 
            // there is currently no way to inform the user about it
            using (CsvReader csv = new CsvReader(new StreamReader(_stream), true))
            {
                while (csv.ReadNextRecord())
                {
                    IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();
                    IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();

                    // With one transaction per record, a failure rolls back only that record;
                    // users committed earlier stay stored.
                    using (ITransaction transaction = unitOfWork.BeginTransaction())
                    {
                        try
                        {
                            User user = FindOrCreateUser(csv, contactTemplate);

                            SetUserProperties(user, csv);

                            ValidationResult validationResult = user.ValidateForCheckin();
                            // A failed validation adds a message and the record is not stored.
                            if (!validationResult.IsValid)
                            {
                                result.Add("Validation failed for user " + user.Name);
                                // Leaving here skips Commit, so the using block disposes the
                                // transaction with the record uncommitted.
                                continue;
                            }

                            dataRepository.Add(user);
                            
                            transaction.Commit();
                        }
                        catch (Exception exception)
                        {
                            // The record is rolled back and its failure is returned with the validation
                            // messages.
                            Logger.Error(this,exception, "Exception while trying to import user from CVS File using stream [{0}]",_stream);
                            result.Add("Import failed: " + exception.Message);
                            transaction.Rollback();
                        }
                    }

                }
            }


            // An empty list means no record failed.
            return result;
        }

        public void Dispose()
        {
            _stream.Close();
        }

        /// <summary>
        /// Returns the user for the first header whose translation equals Username, ignoring case.
        /// For example, a header Login translated to username makes csv["Login"] the name passed to
        /// GetUser. With no such header the result is null.
        /// </summary>
        private User FindOrCreateUser(LumenWorks.Framework.IO.Csv.CsvReader csv, ContactTemplate contactTemplate)
        {
            foreach (string field in csv.GetFieldHeaders())
            {
                string identityPropertyName = "Username";
                string headerValue = _translation.Translate(field);
                if (0 == string.Compare(identityPropertyName, headerValue, true))
                {
                    string userName = csv[field];
                    return GetUser(userName, contactTemplate);
                }
            }
            return null;
        }

        private void SetUserProperties(User user, LumenWorks.Framework.IO.Csv.CsvReader csv)
        {

            // Columns that translate to null are ignored; all others, the Username column
            // included, go to SetProperty under their translated name.
            foreach (string field in csv.GetFieldHeaders())
            {
                string headerValue = _translation.Translate(field);
                if  (null != headerValue) 
                {
                        SetProperty(user, csv[field], headerValue) ; 
                }
            }
        }

        private Stream _stream;
        private UserPropertyTranslator _translation;
    }
}
