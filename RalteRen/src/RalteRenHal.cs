/*
 * Creates the RalteRenApi device object by wiring a binary message parser, a Bisync protocol over
 * the configured port and a command queue, all sharing the same templates and log.
 */
using System.Reflection;
using DeviceFramework;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommandProcessing;
using DeviceFramework.Communications;
using DeviceFramework.CommonTypes;
using FenviLin;

namespace RalteRen
{
   public class RalteRenHal : HalBase
   {
      public RalteRenHal ()
      {
      }


      public override IDeviceApi CreateDeviceApi (IniConfig ini, CommConfig commConfig, Logger log)
      {
         var builder = new ParserTemplateBuilder(ProtocolMessages.Templates);
         var parser = new BinaryProtocolParser(builder, log);
         // CommandDelay is forced to 0 on the BisyncConfig built from Config, before the protocol
         // is created from it.
         var config = new BisyncConfig(Config) { CommandDelay = 0 };
         var protocol = new BisyncProtocol(commConfig.Comm, config, log);
         var queue = new CommandQueue(protocol, parser, log);

         return new RalteRenApi(Config, ProtocolMessages.Templates, parser, protocol, queue, log);
      }


      public override Assembly GetAssembly ()
      {
         return Assembly.GetExecutingAssembly();
      }
   }
}
