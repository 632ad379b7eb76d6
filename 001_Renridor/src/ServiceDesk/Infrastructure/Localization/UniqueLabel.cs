using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
    /// <summary>
    /// A translatable label, identified by its GUID. Its text comes from the label loader of the
    /// current language, or is the default (English) text when that language has none.
    /// </summary>
    public class UniqueLabel : ILabel
    {
        public const string CurrentLanguageLabelLoaderName = "Identity.CurrentLanguageLabelLoader";

        private readonly string _defaultValue;
        private Guid _guid;

        public UniqueLabel(string defaultValue)
        {
            _defaultValue = defaultValue;
        }

        public Guid Guid
        {
            get { return _guid; }
        }

        public string DefaultValue
        {
            get { return _defaultValue; }
        }

        public UniqueLabel WithGuid(string guid)
        {
            _guid = new Guid(guid);
            return this;
        }

        /// <summary>
        /// The label loader of the current language, or null when none is registered.
        /// </summary>
        public static ILabelLoader CurrentLabelLoader()
        {
            IIoCContainer container = IoC.Container;
            if (container == null || Array.IndexOf(container.GetNamesOfAllRegisteredObjects(), CurrentLanguageLabelLoaderName) < 0)
                return null;
            return container.GetObjectByName(CurrentLanguageLabelLoaderName) as ILabelLoader;
        }

        public override string ToString()
        {
            ILabelLoader loader = CurrentLabelLoader();
            string text = loader != null ? loader.Load(_guid.ToString()) : null;
            return text ?? _defaultValue;
        }
    }
}
