// Stand-in for the CAD host's DentalConfig.MultiMessageBoxWithOptionsResult<T> (the answer to a question with
// options: the button and the options chosen); not the host's code.
using System.Collections.Generic;

namespace DentalConfig
{
    public class MultiMessageBoxWithOptionsResult<T>
    {
        public MultiMessageBoxWithOptionsResult(int result, List<T> selectedOptions)
        {
            Result = result;
            SelectedOptions = selectedOptions;
        }

        /// <summary>The index of the button chosen.</summary>
        public int Result { get; }

        public List<T> SelectedOptions { get; }
    }
}
