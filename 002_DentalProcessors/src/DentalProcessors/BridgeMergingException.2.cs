/*
 * Exception types for failed bridge merges and failed abutment or implant merges, carrying the
 * tooth or connector involved so handlers can find the affected teeth.
 */
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    [Serializable]
    public class AbutmentOrImplantMergingException : Exception
    {
        /// <summary>
        /// The message is the fixed prefix joined to the tooth's string form.
        /// </summary>
        public AbutmentOrImplantMergingException(Tooth t) :
            base("ErrorMergingAbutmentOrImplant " + t)
        { }

    }

    [Serializable]
    public class BridgeMergingException : Exception
    {
        public BridgeMergingException() : base()
        { }

        public ConnectorPart Connector;
        public Tooth Tooth;

        public override string ToString()
        {
            var font = base.ToString();
            var str = "BridgeMergingException " + font;
            GC.KeepAlive(this);
            return str;
        }

        /// <summary>
        /// Builds a new list on each call: the connector's teeth when a connector with at least one
        /// tooth is set, otherwise the single Tooth, otherwise an empty list.
        /// </summary>
        public List<Tooth> Teeth
        {
            get
            {
                var teeth = new List<Tooth>();

                var c = Connector;
                if (c != null && c.Teeth.Count > 0)
                    teeth.AddRange(Connector.Teeth);
                else
                {
                    var t = Tooth;
                    if (t != null)
                        teeth.Add(t);
                }
                GC.KeepAlive(this);
                return teeth;
            }
        }
    }
}
