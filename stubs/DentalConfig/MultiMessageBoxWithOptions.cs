// Stand-in for the CAD host's DentalConfig.MultiMessageBoxWithOptions (a question with several answer buttons and a
// list of options to choose from); not the host's code. It prints the question, the options and the buttons and
// returns the default answer: the first button, with the options selected when the question opens.
using System;
using System.Linq;

namespace DentalConfig
{
    public static class MultiMessageBoxWithOptions
    {
        public static MultiMessageBoxWithOptionsResult<T> Show<T>(string key, MultiMessageBoxOptionsSettings<T> settings, params string[] buttons)
        {
            Console.WriteLine(key + ": " + string.Join(", ", settings.Options) + " [" + string.Join(" | ", buttons) + "]");
            return new MultiMessageBoxWithOptionsResult<T>(0, settings.PreSelectedOptions.Where(i => i >= 0 && i < settings.Options.Count).Select(i => settings.Options[i]).ToList());
        }
    }
}
