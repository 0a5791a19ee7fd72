// Stand-in for the CAD host's native aqg (the cuts a jaw cut placement holds: each between two teeth, at a
// parameter of the jaw curve, shown by a viewer object); not the host's code.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

public class aqg : IDisposable
{
    public class Cut
    {
        public int Tooth1;
        public int Tooth2;
        public float T;
        public ViewerObject Object;
    }

    public List<Cut> Cuts { get; } = new List<Cut>();

    public void Dispose()
    {
        Cuts.Clear();
    }
}
