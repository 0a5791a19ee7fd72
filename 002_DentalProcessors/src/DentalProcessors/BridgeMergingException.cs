/*
 * Exception for a failed bridge merge that carries either a connector or a single tooth, and
 * reports the affected teeth from whichever one is set.
 */
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class BridgeMergingException : Exception
    {
        public BridgeMergingException()
            : base()
        { }

        public override string ToString()
        {
            string str = base.ToString();

            string ret = "BridgeMergingException " + str;

            GC.KeepAlive(this);

            return ret;
        }

        public List<DentalData.Tooth> Teeth
        {
            get
            {
                List<DentalData.Tooth> l = new List<DentalData.Tooth>();
                // Connector teeth take precedence; a connector with no teeth falls back to the
                // single tooth, and with neither set the list is empty.
                if (Connector != null && Connector.Teeth.Count > 0)
                {
                    l.AddRange(Connector.Teeth);
                }
                else
                {
                    if (Tooth != null)
                    {
                        l.Add(Tooth);
                    }
                }

                GC.KeepAlive(this);

                return l;
            }
        }

        public ConnectorPart? Connector;
        public DentalData.Tooth? Tooth;
    }
}
