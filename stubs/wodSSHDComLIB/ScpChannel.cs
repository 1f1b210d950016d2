// Stand-in for the wodSSHD COM component, which can't be had here: the classic SCP protocol
// ("scp -t" receives, "scp -f" sends) for single files under the session's home folder. Each
// file raises the upload or download event first; recursive copies and folders are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace wodSSHDComLIB
{
    internal class ScpChannel
    {
        private bool _sink, _recursive;
        private Stream _stream;

        public string Path { get; private set; }

        /// <summary>Reads an "scp -t|-f [options] path" command; null for any other command.</summary>
        public static ScpChannel Parse(string command)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            char quote = '\0';
            bool inWord = false;
            for (var i = 0; i < command.Length; i++)
            {
                var c = command[i];
                if (quote != '\0' && c == quote)
                    quote = '\0';
                else if (quote == '\0' && (c == '"' || c == '\''))
                    quote = c;
                else if (c == '\\' && quote != '\'' && i + 1 < command.Length)
                    word.Append(command[++i]);
                else if (quote == '\0' && char.IsWhiteSpace(c))
                {
                    if (inWord)
                        words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                    continue;
                }
                else
                    word.Append(c);
                inWord = true;
            }
            if (inWord)
                words.Add(word.ToString());
            if (words.Count == 0 || words[0] != "scp")
                return null;
            var scp = new ScpChannel { Path = string.Empty };
            var mode = false;
            foreach (var argument in words.GetRange(1, words.Count - 1))
            {
                if (argument.StartsWith("-") && scp.Path.Length == 0)
                {
                    scp._sink |= argument.Contains("t");
                    scp._recursive |= argument.Contains("r");
                    mode |= argument.Contains("t") || argument.Contains("f");
                }
                else
                    scp.Path = argument;
            }
            return mode ? scp : null;
        }

        public uint Run(wodSSHDComClass server, SSHUser user, Stream stream)
        {
            _stream = stream;
            if (_recursive)
                return Error("recursive copies are not supported");
            try
            {
                return _sink ? Receive(server, user) : Send(server, user);
            }
            catch (IOException e)
            {
                return Error(e.Message);
            }
        }

        /// <summary>"scp -t": receives files into Path, a folder or a file name.</summary>
        private uint Receive(wodSSHDComClass server, SSHUser user)
        {
            uint exitStatus = 0;
            Reply();
            string line;
            while ((line = ReadLine()) != null)
            {
                if (line.StartsWith("T"))
                {
                    Reply();
                    continue;
                }
                if (!line.StartsWith("C"))
                    return Error("folders are not supported");
                var fields = line.Split(new[] { ' ' }, 3);
                var length = long.Parse(fields[1]);
                var relativePath = Directory.Exists(wodSSHDComClass.Resolve(user, Path, true))
                    ? Path.TrimEnd('/') + "/" + fields[2] : Path;
                string resolvedPath;
                try
                {
                    resolvedPath = server.DecideUpload(user, relativePath);
                }
                catch (UnauthorizedAccessException)
                {
                    exitStatus = Error(relativePath + ": permission denied");
                    continue;
                }
                using (var file = new FileStream(resolvedPath, FileMode.Create, FileAccess.Write))
                {
                    Reply();
                    var buffer = new byte[32768];
                    for (long left = length; left > 0;)
                    {
                        var n = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (n == 0)
                            return 1;
                        file.Write(buffer, 0, n);
                        left -= n;
                    }
                }
                if (_stream.ReadByte() != 0)
                    return 1;
                Reply();
            }
            return exitStatus;
        }

        /// <summary>"scp -f": sends the file at Path.</summary>
        private uint Send(wodSSHDComClass server, SSHUser user)
        {
            if (_stream.ReadByte() != 0)
                return 1;
            string resolvedPath;
            try
            {
                resolvedPath = server.DecideDownload(user, Path);
            }
            catch (UnauthorizedAccessException)
            {
                return Error(Path + ": permission denied");
            }
            if (!File.Exists(resolvedPath))
                return Error(Path + ": " + (Directory.Exists(resolvedPath) ? "not a regular file" : "no such file"));
            using (var file = File.OpenRead(resolvedPath))
            {
                Write(string.Format("C0644 {0} {1}\n", file.Length, System.IO.Path.GetFileName(resolvedPath)));
                if (_stream.ReadByte() != 0)
                    return 1;
                file.CopyTo(_stream);
            }
            Reply();
            return _stream.ReadByte() == 0 ? 0u : 1u;
        }

        private string ReadLine()
        {
            var line = new List<byte>();
            int c;
            while ((c = _stream.ReadByte()) != '\n')
            {
                if (c < 0)
                    return null;
                line.Add((byte)c);
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }

        private void Reply()
        {
            _stream.WriteByte(0);
            _stream.Flush();
        }

        /// <summary>SCP's error reply, which the client prints.</summary>
        private uint Error(string message)
        {
            Write("\x01scp: " + message + "\n");
            return 1;
        }

        private void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }
    }
}
