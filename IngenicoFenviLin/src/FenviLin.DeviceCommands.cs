using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RaldaRio.Commands;
using RaldaRio.Configuration;

namespace IngenicoFenviLin
{
    public partial class FenviLin
    {
        private const int FileBlockSize = 1024;

        /// <summary>
        /// Ends the connection's queue threads (CommandManager disconnects first).
        /// </summary>
        public void Dispose()
        {
            if (_commands != null)
            {
                _commands.Dispose();
                _commands = null;
            }
        }

        /// <summary>
        /// Writes the &lt;Config&gt; text to the device: one DFS entry per line as "group,index,value",
        /// e.g. "0002,0001,1". Blank lines are skipped.
        /// </summary>
        private void Configure(string config)
        {
            List<DFSParameter> parameters = config.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Trim().Split(new[] { ',' }, 3))
                .Select(item => new DFSParameter { Group = item[0].Trim().PadLeft(4, '0'), Index = item[1].Trim().PadLeft(4, '0'), Value = item[2] })
                .ToList();
            Execute(new ConfigurationWrite(parameters));
        }

        /// <summary>
        /// Writes a file to the device in blocks, each sent once the device has answered the one
        /// before.
        /// </summary>
        private void Download(string fileName, byte[] contents)
        {
            int blocks = Math.Max(1, (contents.Length + FileBlockSize - 1) / FileBlockSize);
            for (int seq = 0; seq < blocks; seq++)
            {
                byte[] block = contents.Skip(seq * FileBlockSize).Take(FileBlockSize).ToArray();
                Command reply = Execute(new FileWrite(fileName, seq + 1, block, seq == 0, seq == blocks - 1));
                string code = reply.ResponseParameterList[0].Value;
                if (code != "0")
                    throw new ApplicationException("Writing " + fileName + " failed with code '" + code + "'");
            }
        }

        /// <summary>
        /// Queues a command with a synchronous reply and waits for it.
        /// </summary>
        private Command Execute(Command command)
        {
            using (var done = new ManualResetEvent(false))
            {
                command.Callback = c => done.Set();
                _commands.EnqueueRequest(command);
                if (!done.WaitOne(30000))
                    throw new TimeoutException(command.Name + " got no reply");
            }
            return command;
        }
    }
}
