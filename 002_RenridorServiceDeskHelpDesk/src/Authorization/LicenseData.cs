/*
 * Converts license details (a GUID, a named-license count and a trial flag) to and from a small
 * XML string. FromXml parses what ToXml writes, and it also accepts older keys that store the
 * trial flag differently.
 */
using System;
using System.Xml;
using System.IO;


namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    public class LicenseData
    {
        Guid _licenseGuid;
        int _namedLicences;
        bool _trial;

        /// <summary>
        /// A new instance starts as a trial with zero named licenses and an empty GUID until
        /// FromXml or the setters fill it in.
        /// </summary>
        public LicenseData()
        {
            _namedLicences = 0;
            _trial = true;
        }

        public Guid LicenseGuid
        {
            get { return _licenseGuid; }
            set { _licenseGuid = value; }
        }

        public int NamedLicenses
        {
            get { return _namedLicences; }
            set { _namedLicences = value; }
        }

        public bool TrialVersion
        {
            get { return _trial; }
            set { _trial = value; }
        }
        

        public static LicenseData FromXml(string xmlLicenseData)
        {
            LicenseData ld = new LicenseData();
            // The instance is created before this check, but null input still returns null rather
            // than a default license.
            if (xmlLicenseData == null)
            {
                return null;
            }

            StringReader sr = new StringReader(xmlLicenseData);
            XmlDocument xmld = new XmlDocument();
            // With no resolver, the document cannot fetch external entities or DTDs while loading.
            xmld.XmlResolver = null;
            xmld.LoadXml(xmlLicenseData);
            sr.Close();

            // Only version "1" is accepted. If the v element is missing, the indexer returns null
            // and reading InnerText throws a NullReferenceException instead.
            if ("1" != xmld.GetElementsByTagName("v")[0].InnerText)
            {
                throw new ApplicationException("Invalid License Key.");
            }

            ld.NamedLicenses = int.Parse(xmld.GetElementsByTagName("nl")[0].InnerText);
            // Just to make old keys compatible as well.
            try
            {
                ld.TrialVersion = bool.Parse(xmld.GetElementsByTagName("t")[0].InnerText);
            }
            catch
            {
                ld.TrialVersion = true;
            }

            try
            {
                // When a u element exists it overrides t, inverted: u = true gives TrialVersion
                // false. ToXml writes only t, so its own output takes the t branch.
                ld.TrialVersion = !bool.Parse(xmld.GetElementsByTagName("u")[0].InnerText);
            }
            catch
            {
                // ignore this error in case of old license.xml
            }
            
            ld.LicenseGuid = new Guid(xmld.GetElementsByTagName("g")[0].InnerText);
            return ld;
        }

        public string ToXml()
        {
            string xmlFormat = "<d><v>1</v><nl>{0}</nl><g>{1}</g><t>{2}</t></d>";
            // Booleans format as True or False, which bool.Parse reads back, so FromXml(ToXml())
            // round-trips all three values.
            return string.Format(xmlFormat, _namedLicences, _licenseGuid, _trial);
        }
    }
}
