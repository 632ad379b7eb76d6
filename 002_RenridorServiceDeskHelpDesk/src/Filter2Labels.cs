/*
 * Maps the help desk list filters to localized labels. Each label is created once as a static
 * field with a fixed GUID. The four GetLabel overloads return these shared instances, so the work
 * order and incident variants of a filter resolve to the same label object.
 */
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
	public class Filter2Labels : LanguageLabelsContainer
	{
		/// <summary>
		/// Time-range labels, used by both temporal filter overloads.
		/// </summary>
		public static ILabel Today = Label("Today").WithGuid("{BEB0D969-1048-4BED-9C48-4656FA8B67CC}");
		public static ILabel Last2Days = Label("Last 2 Days").WithGuid("{762193B6-452B-45F8-8BBB-124326FE10BD}");
		public static ILabel Last7Days = Label("Last 7 Days").WithGuid("{08C52E4C-EE26-4D3D-9C65-4F0E8B8DD559}");
		public static ILabel Last30Days = Label("Last 30 Days").WithGuid("{2D37C79A-19B5-4B3E-8BE6-DD6935388F43}");
		public static ILabel AllTime = Label("All Time").WithGuid("{7F10CE80-D043-4D7E-AAE7-6A6714E939F9}");

		/// <summary>
		/// Status labels, shared by the work order and incident status overloads.
		/// </summary>
		public static ILabel All = Label("All WorkOrders").WithGuid("{901BEB68-0D52-409E-B388-2F3899B4447C}");
		public static ILabel Active = Label("Active Work Orders").WithGuid("{BEC5FBBD-B8BE-4D17-B2D1-D7C3038FDBD4}");
		public static ILabel Inactive = Label("Inactive Work Orders").WithGuid("{DE529582-4771-4ECC-A440-B1A135B0F0D6}");

		public Filter2Labels()
		{
		}
	
		/// <summary>
		/// An enum value without a case, such as one cast from an unlisted integer, gets a new
		/// UniqueLabel on every call rather than a shared static one.
		/// </summary>
		public static ILabel GetLabel(WorkOrderTemporalFilter filter)
		{
			switch (filter)
			{ 
				case WorkOrderTemporalFilter.Today:
					return Today;
				case WorkOrderTemporalFilter.Last2Days:
					return Last2Days;
				case WorkOrderTemporalFilter.Last7Days:
					return Last7Days;
				case WorkOrderTemporalFilter.Last30Days:
					return Last30Days;
				case WorkOrderTemporalFilter.AllTime:
					return AllTime;
				default:
					return new UniqueLabel("Undefined enum label");
			}
		}
		
		public static ILabel GetLabel(WorkOrderStatusFilter filter)
		{
			switch (filter)
			{ 
				case WorkOrderStatusFilter.All:
					return All;
				case WorkOrderStatusFilter.Active:
					return Active;
				case WorkOrderStatusFilter.Inactive:
					return Inactive;
				default:
					return new UniqueLabel("Undefined enum label");
			}
		}

		/// <summary>
		/// Returns the same instances as the work order temporal overload, so both lists show
		/// identical texts.
		/// </summary>
		public static ILabel GetLabel(IncidentTemporalFilter filter)
		{
			switch (filter)
			{ 
				case IncidentTemporalFilter.Today:
					return Today;
				case IncidentTemporalFilter.Last2Days:
					return Last2Days;
				case IncidentTemporalFilter.Last7Days:
					return Last7Days;
				case IncidentTemporalFilter.Last30Days:
					return Last30Days;
				case IncidentTemporalFilter.AllTime:
					return AllTime;
				default:
					return new UniqueLabel("Undefined enum label");
			}
		}
		
		public static ILabel GetLabel(IncidentStatusFilter filter)
		{
			switch (filter)
			{ 
				case IncidentStatusFilter.All:
					return All;
				case IncidentStatusFilter.Active:
					return Active;
				case IncidentStatusFilter.Inactive:
					return Inactive;
				default:
					return new UniqueLabel("Undefined enum label");
			}
		}
	}
}
