// Stand-in for the CAD host's DentalConfig.MultiMessageBoxItemData (one choice of a message box
// with several choices: title, description, icon); not the host's code.
namespace DentalConfig
{
    public class MultiMessageBoxItemData
    {
        public MultiMessageBoxItemData(string title, string description, object icon)
        {
            Title = title;
            Description = description;
            Icon = icon;
        }

        public string Title { get; }

        public string Description { get; }

        public object Icon { get; }

        /// <summary>The choice whose title and description are the translations of the keyword (".Title", ".Description").</summary>
        public static MultiMessageBoxItemData FromKeyword(string keyword)
        {
            return new MultiMessageBoxItemData(ConfigBase.Translation[keyword + ".Title"], ConfigBase.Translation[keyword + ".Description"], null);
        }
    }
}
