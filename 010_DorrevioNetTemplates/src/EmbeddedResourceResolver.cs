using System;
using System.Xml;
using System.IO;

namespace Dorrevio.Net.Templates
{
    /// <summary>
    /// A resolver that will look for the resource in the current assembly
    /// </summary>
    public class EmbeddedResourceResolver : XmlUrlResolver
    {
        /// <summary>
        /// Template includes and imports resolve by file name only, so every referenced stylesheet
        /// must be embedded under exactly that manifest resource name; the folder part of the URI
        /// is ignored.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            return GetType().Assembly.GetManifestResourceStream(Path.GetFileName(absoluteUri.AbsolutePath));
        }
    }
}
