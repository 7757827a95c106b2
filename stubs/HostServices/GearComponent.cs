// Stand-in for the host's fishing-gear components, which are part of the host and not here: a
// named component with child components and its own parameters, used for the fishing-gear manager,
// its sensors and their values.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class GearComponent : ParameterProvider, IComponentInfo
    {
        private readonly List<IComponentInfo> children = new List<IComponentInfo>();

        public GearComponent(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }

        public int Id { get; set; }

        public string Description { get; set; }

        public IEnumerable Children
        {
            get { return children; }
        }

        public void AddChild(IComponentInfo child)
        {
            children.Add(child);
        }

        public object GetChildByName(string child)
        {
            return children.FirstOrDefault(c => c.Name == child);
        }
    }
}
