/*
 * Reads and writes configuration options keyed by Guid through an in-memory cache that fills on
 * first use. The first GetOption call loads every Option row into _cachedOptions, and after that
 * reads come only from the cache, which this instance never reloads. The typed Retreive methods
 * create and persist an absent option with the given default. SetOption updates or creates the
 * option. Both store values as strings.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
	public class OptionsServiceBase {
		/// <summary>
		/// Null until LoadAllOptions runs; OptionsLoaded tests exactly this.
		/// </summary>
		private Dictionary<Guid, Option> _cachedOptions = null;
		private readonly IDataRepository _dataRepository;

		public OptionsServiceBase(IDataRepository dataRepository) {
			_dataRepository = dataRepository;
		}
		bool OptionsLoaded {
			get {
				return !(_cachedOptions == null);
			}
		}

		protected string RetreiveStringOption(Guid optionToRetreive, string defaultValue) {
			var result = GetOption(optionToRetreive);
			if (result == null) {
				result = CreateOption(optionToRetreive, defaultValue);
			}
			return result.Value;
		}

		protected bool RetreiveBooleanOption(Guid optionToRetreive, bool defaultValue) {
			var result = GetOption(optionToRetreive);
			if (result == null) {
				result = CreateOption(optionToRetreive, defaultValue);
			}
			// A stored value that does not parse, such as yes, yields the default and leaves the
			// stored option unchanged.
			try {
				return Boolean.Parse(result.Value);
			}
			catch (Exception e) {
				return defaultValue;
			}
		}

		protected int RetreiveIntOption(Guid optionToRetreive, int defaultValue) {
			var result = GetOption(optionToRetreive);
			if (result == null) {
				result = CreateOption(optionToRetreive, defaultValue);
			}
			// E.g. a stored 12.5 or an empty string fails Int32.Parse and returns defaultValue.
			try {
				return Int32.Parse(result.Value);
			}
			catch (Exception e) {
				return defaultValue;
			}
		}

		protected long RetreiveLongOption(Guid optionToRetreive, long defaultValue) {
			var result = GetOption(optionToRetreive);
			if (result == null) {
				result = CreateOption(optionToRetreive, defaultValue);
			}
			try {
				return long.Parse(result.Value);
			}
			catch (Exception e) {
				return defaultValue;
			}
		}

		/// <summary>
		/// Booleans are stored lower-case ("true"/"false") to match CreateOption. An option never
		/// stored (GetOption returns null for unknown keys) is created with the value.
		/// </summary>
		protected void SetOption(Guid optionToSet, object optionValue) {
			if (GetOption(optionToSet) == null) {
				CreateOption(optionToSet, optionValue);
				return;
			}
			if(optionValue is bool) {
				GetOption(optionToSet).Value = optionValue.ToString().ToLower();
				_dataRepository.Add(GetOption(optionToSet));
				return;
			}
			if(optionValue == null) { 
				GetOption(optionToSet).Value = string.Empty;
				_dataRepository.Add(GetOption(optionToSet));
				return;
			}
			GetOption(optionToSet).Value = optionValue.ToString();
			_dataRepository.Add(GetOption(optionToSet));
		}

		/// <summary>
		/// Only reached after GetOption has filled the cache, which _cachedOptions.Add needs. A
		/// null value is stored as an empty string, which the typed readers later turn into their
		/// default.
		/// </summary>
		private Option CreateOption(Guid optionToSet, object optionValue) {
			Option option;
			if (optionValue is bool) {
				option = new Option(optionToSet, optionValue.ToString().ToLower());
			}
			else {
				option = new Option(optionToSet, optionValue == null
				                                 	? string.Empty
				                                 	: optionValue.ToString());
			}
			_dataRepository.Add(option);
			_cachedOptions.Add(optionToSet, option);
			return option;
		}

		Option GetOption(Guid optionToGet) {
			if (!OptionsLoaded) {
				LoadAllOptions();
			}
			if (!_cachedOptions.ContainsKey(optionToGet)) {
				return null;
			}
			return _cachedOptions[optionToGet];
		}

		void LoadAllOptions() {
			_cachedOptions = new Dictionary<Guid, Option>();
			var allOptions = _dataRepository.GetAll(typeof(Option));
			foreach (Option option in allOptions) {
				// Dictionary.Add throws if two stored options share a Guid.
				_cachedOptions.Add(option.Guid, option);
			}
		}
	}
}
