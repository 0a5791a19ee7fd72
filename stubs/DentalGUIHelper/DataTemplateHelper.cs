// Stand-in for the CAD host's DentalGUIHelper.DataTemplateHelper (data templates made from XAML text, cached);
// not the host's code. Nothing is drawn here: a template is made once per text, its XAML is not parsed.
using System.Collections.Generic;
using System.Windows;

namespace DentalGUIHelper
{
    public static class DataTemplateHelper
    {
        private static readonly Dictionary<string, DataTemplate> s_Templates = new Dictionary<string, DataTemplate>();

        public static DataTemplate CreateOrGetCachedDataTemplate(string xaml)
        {
            lock (s_Templates)
            {
                DataTemplate template;
                if (!s_Templates.TryGetValue(xaml, out template))
                    s_Templates.Add(xaml, template = new DataTemplate());
                return template;
            }
        }
    }
}
