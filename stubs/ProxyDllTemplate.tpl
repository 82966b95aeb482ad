// Stand-in for the proxy template that the CAD host keeps beside its program; the host is not rebuilt here.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    using System;

    public class %SubassemblyClassName_Proxy%
    {
        public void Draw()
        {
            Console.WriteLine("Draw %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetLogicalNames()
        {
            Console.WriteLine("GetLogicalNames %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetInputParameters()
        {
            Console.WriteLine("GetInputParameters %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetOutputParameters()
        {
            Console.WriteLine("GetOutputParameters %XamlFileName_Proxy% %Version_Proxy%");
        }
    }
}
