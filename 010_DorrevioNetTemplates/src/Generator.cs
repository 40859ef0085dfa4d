using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Dorrevio.Net.Templates.ViewModels;
using Newtonsoft.Json;
using System.Xml.XPath;

namespace Dorrevio.Net.Templates
{
    /// <summary>
    /// Subclasses set XSLTemplate and XSLMode before calling Generate; both are instance state, so
    /// one instance should not be shared across concurrent calls.
    /// </summary>
    public abstract class Generator
    {
        protected string XSLMode { get; set; }
        protected string XSLTemplate { get; set; }

        /// <summary>
        /// This Method will generate a string given the ViewModel that was passed in and use the XSLTemplate name that points to the embedded
        /// Xslt Template Resource that will be used.
        /// </summary>
        /// <param name="viewModel">
        /// The view model that represents a given notification.
        /// </param>
        /// <returns>
        /// A string representing the converted View Model.
        /// </returns>
        /// <remarks>
        /// View Models represent the Data that will be displayed. Based on the content we will be generating the right content.
        /// </remarks>
        protected string Generate(NotificationViewModel viewModel)
        {
            StringBuilder resultStringBuilder = new StringBuilder("");

            try
            {
                // Convert the ViewModel into a string.
                string jsonViewModel = JsonConvert.SerializeObject(viewModel);

                // default XSL Mode.
                string xslMode = "DATA";

                // Since we are using the XSLT to filter our XML content we need to define a mode. i.e. which section of the 
                // to display
                if (!string.IsNullOrEmpty(XSLMode))
                {
                    // The mode becomes the XML root element name, so the stylesheet must match on
                    // that name (for example SUBJECT, PLAINTEXT, HTML or DATA).
                    xslMode = XSLMode;
                }

                // Use this object for the content we will use to parse
                XPathDocument xpathDocument = new XPathDocument(
                    new XmlTextReader(
                        new StringReader(
                            JsonConvert.DeserializeXmlNode(jsonViewModel,
                            xslMode).OuterXml)));

                // Indicate which template we will use and which assembly it is found in.
                using (Stream xsltStream = GetType().Assembly.GetManifestResourceStream(
                        string.Format("Dorrevio.Net.Templates.Views.{0}.xslt", XSLTemplate)))
                using (XmlReader xmlReader = new XmlTextReader(xsltStream))
                {
                    // The stylesheet is compiled again on every call, so each notification pays the
                    // full load and compile cost.
                    XslCompiledTransform xsltTransform = new XslCompiledTransform();
                    // TrustedXslt turns on the document() function and embedded script, and includes
                    // are loaded through the resolver from this assembly's resources.
                    xsltTransform.Load(xmlReader, XsltSettings.TrustedXslt, new EmbeddedResourceResolver());

                    StringWriter stringWriter = new StringWriter();
                    // The result is written as text, so the output method declared in the stylesheet
                    // decides whether HTML escaping applies.
                    xsltTransform.Transform(xpathDocument, null, stringWriter);

                    resultStringBuilder.Append(stringWriter.ToString());

                    stringWriter.Close();
                }
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace; a missing template shows up here as
                // an error from the null resource stream.
                throw;
            }

            return resultStringBuilder.ToString();

        }

    }
}
