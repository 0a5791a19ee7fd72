// Stand-in for the CAD host's DentalData.ToothBow (where the library models of one jaw sit in a tooth bow, read from the
// library's upperjaw.xml / lowerjaw.xml); not the host's code. The stand-in's file holds one element per tooth:
//   <ToothBow><ModelTooth Number="11" Matrix="m00 m01 ... m33" /> ...</ToothBow>
// (the matrix row by row, invariant culture).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DentalBaseDotNet;

namespace DentalData
{
    public class ToothBow
    {
        public List<ModelTooth> ModelTeeth { get; } = new List<ModelTooth>();

        /// <summary>The bow in the file, or null when there is no such file.</summary>
        public static ToothBow LoadFromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return null;
            var bow = new ToothBow();
            foreach (XElement e in XDocument.Parse(File.ReadAllText(fileName)).Root.Elements("ModelTooth"))
            {
                double[] v = ((string)e.Attribute("Matrix") ?? "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1")
                    .Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                bow.ModelTeeth.Add(new ModelTooth((int)e.Attribute("Number"), new Matrix4(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15])));
            }
            return bow;
        }
    }
}
