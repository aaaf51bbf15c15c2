// Stand-in for the company resources DLL: one provider, whose visual resources are empty.
using System.ComponentModel.Composition;
using System.Windows;

namespace Resources.Resources
{
    public interface IResourceProvider
    {
        object GetVisualResources();
    }

    [Export(typeof(IResourceProvider))]
    public class EmptyResourceProvider : IResourceProvider
    {
        public object GetVisualResources()
        {
            return new ResourceDictionary();
        }
    }
}
