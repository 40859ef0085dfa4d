/*
 * Renders objects for log4net by writing the string that DorrevioUtil.ToYaml returns for the
 * object straight to the writer.
 */
using log4net.ObjectRenderer;
using System.IO;
using static Dorrevio.Net.Utility.DorrevioUtil;

namespace Dorrevio.Net.Utility
{
    public class YamlRenderer : IObjectRenderer
    {
        public void RenderObject(RendererMap rmap, object obj, TextWriter writer)
        {
            writer.Write(ToYaml(obj));
        }
    }
}
