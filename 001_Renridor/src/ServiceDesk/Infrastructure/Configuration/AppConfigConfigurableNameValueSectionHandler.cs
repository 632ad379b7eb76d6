/*
 * Turns a custom configuration section into ordinary name/value settings. Inside each add element,
 * the environment variables in env-specific-value are expanded, and the result is written over
 * value. The section is then copied under a new root named appSettings and passed to the standard
 * NameValueFileSectionHandler, which builds the collection. The add elements are edited in place
 * in the original section before they are copied, so the caller's XmlNode also loses its
 * env-specific-value attributes.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Renridor.ServiceDesk.Infrastructure.Configuration
{
    public class AppConfigConfigurableNameValueSectionHandler : IConfigurationSectionHandler
    {
        public virtual object Create(object parent, object configContext, XmlNode section)
        {
            XmlNode parsedSection = ParseConfiguration(section);

            NameValueFileSectionHandler handler = new NameValueFileSectionHandler();

            return handler.Create(parent, configContext, parsedSection);
        }

        private XmlNode ParseConfiguration(XmlNode configSection)
        {
            XmlNode newRootNode = configSection.OwnerDocument.CreateNode(XmlNodeType.Element, "appSettings",
                                                                         configSection.NamespaceURI);
            // The section's file attribute goes with it, so the standard handler reads that file
            // (whose root element must then be appSettings).
            XmlAttribute fileAttribute = configSection.Attributes["file"];
            if (fileAttribute != null)
                newRootNode.Attributes.Append((XmlAttribute) fileAttribute.Clone());

            foreach (XmlNode node in configSection.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == "add")
                {
                    XmlAttribute attribute = node.Attributes["env-specific-value"];
                    if (attribute != null)
                    {
                        string expandedValue = System.Environment.ExpandEnvironmentVariables(attribute.Value);

                        // Only a changed string is written back. For example, "%WINDIR%\Logs"
                        // replaces value with the expanded path, while "abc" has nothing to expand
                        // and leaves value as written.
                        if (expandedValue != attribute.Value)
                        {
                            node.Attributes["value"].Value = expandedValue;
                        }

                        // The marker attribute is removed even when nothing was expanded, so the
                        // standard handler only sees the usual key and value attributes.
                        node.Attributes.Remove(attribute);
                    }
                }

                // Every child node is deep-cloned, not only add elements, so comments, text nodes
                // and other elements reach the standard handler unchanged.
                newRootNode.AppendChild(node.CloneNode(true));
            }

            return newRootNode;
        }
    }
}
