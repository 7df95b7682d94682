/*
 * Plugin registered under the type ID "Plugin.TalveRio" whose event handler ignores every
 * descriptor and data block it receives.
 */
namespace EvroVio
{
    class TTalveRioPlugin : TPlugin
    {
        public const string TypeID = "Plugin.TalveRio";

        public TTalveRioPlugin(TPlugin.TPluginConfiguration pConfiguration)
           : base(pConfiguration)
        {
        }        
        public override string GetTypeID() { return TypeID; }

        protected override void DoOnEvent(byte[] Descriptor, byte[] Data)
        {
        }
    }
}
