/*
 * Forwards cards detected by a ParsecUtil instance as track data. CheckIsActive stores the hex
 * flag from the config, so it must run before Attach for the flag to take effect. Attach creates
 * and subscribes ParsecUtil once, then copies the flag and opens it on every call. Detach closes
 * it but keeps the instance for the next Attach.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.Input.Processors.Parsec
{
    [UsedImplicitly]
    public sealed class ParsecProcessor : Processor
    {
        private ParsecUtil parsecUtil;
        private bool isReaderHex;

        private void parsecUtil_CardDetected(object sender, EventArgs<string> e)
        {
            // Only the second field carries the detected value; the first and third are null.
            var code = new MagnetTrackData(null, e.Value, null);
            OnCardRollSucceeded(this, new EventArgs<MagnetTrackData>(code));
        }

        public override void Attach()
        {
            if (parsecUtil == null)
            {
                parsecUtil = new ParsecUtil();
                parsecUtil.CardDetected += parsecUtil_CardDetected;
            }

            parsecUtil.IsReaderHex = isReaderHex;
            parsecUtil.Open();
        }

        public override bool CheckIsActive(ICardReaderConfig config)
        {
            isReaderHex = config.ParsecReaderHex;
            // The processor is active only when enabled in the config, prx08.dll exists in the
            // current directory, and the process is 32-bit.
            return (config.ParsecReaderEnabled && File.Exists("prx08.dll") && !Environment.Is64BitProcess);
        }

        public override void Detach()
        {
            if (parsecUtil != null)
            {
                parsecUtil.Close();
            }
        }
    }
}
