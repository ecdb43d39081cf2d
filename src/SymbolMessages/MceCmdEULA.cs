/*
 * Command message carrying Cmd code 2; the seven shown subclasses each use a distinct code from 1
 * to 7.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace SymbolMessages
{
    public class MceCmdEULA : MceCmd
    {
        public MceCmdEULA()
            : base()
        {
            this.Cmd = 2;
        }

        public void ReleaseEula()
        {
            System.GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }
}
