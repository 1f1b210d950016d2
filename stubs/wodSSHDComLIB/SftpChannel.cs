// Stand-in for the wodSSHD COM component, which can't be had here: SFTP version 3 on an allowed
// channel, over the real files under the session's home folder, which the client sees as "/".
// Each operation that the service decides raises its event first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace wodSSHDComLIB
{
    internal class SftpChannel
    {
        private const byte Init = 1, Version = 2, Open = 3, Close = 4, Read = 5, Write = 6, Lstat = 7, Fstat = 8,
            Setstat = 9, Fsetstat = 10, Opendir = 11, Readdir = 12, Remove = 13, Mkdir = 14, Rmdir = 15,
            Realpath = 16, Stat = 17, Rename = 18, Status = 101, Handle = 102, Data = 103, Name = 104, Attrs = 105;
        private const uint Ok = 0, Eof = 1, NoSuchFile = 2, PermissionDenied = 3, Failure = 4, OpUnsupported = 8;
        private const uint OpenWrite = 2, OpenAppend = 4, OpenCreate = 8, OpenTruncate = 16, OpenExclusive = 32;
        private const uint AttrSize = 1, AttrUidGid = 2, AttrPermissions = 4, AttrTimes = 8, AttrExtended = 0x80000000;

        private readonly wodSSHDComClass _server;
        private readonly SSHUser _user;
        private readonly Stream _stream;
        private readonly Dictionary<string, object> _handles = new Dictionary<string, object>();
        private int _nextHandle;

        public SftpChannel(wodSSHDComClass server, SSHUser user, Stream stream)
        {
            _server = server;
            _user = user;
            _stream = stream;
        }

        public uint Run()
        {
            try
            {
                byte[] packet;
                while ((packet = ReadPacket()) != null)
                {
                    var request = new Reader(packet);
                    var type = request.Byte();
                    if (type == Init)
                    {
                        Send(new Writer(Version).UInt32(3));
                        continue;
                    }
                    var id = request.UInt32();
                    try
                    {
                        Send(Answer(type, id, request));
                    }
                    catch (Exception ex)
                    {
                        var code = ex is FileNotFoundException || ex is DirectoryNotFoundException ? NoSuchFile
                            : ex is UnauthorizedAccessException ? PermissionDenied : Failure;
                        Send(StatusReply(id, code, ex.Message));
                    }
                }
                return 0;
            }
            finally
            {
                foreach (var handle in _handles.Values.OfType<IDisposable>())
                    handle.Dispose();
            }
        }

        private Writer Answer(byte type, uint id, Reader request)
        {
            string path, full;
            switch (type)
            {
                case Realpath:
                    full = Inside(request.String());
                    var virtualPath = "/" + full.Substring(Home().Length).Replace('\\', '/').Trim('/');
                    return new Writer(Name, id).UInt32(1).String(virtualPath).String(virtualPath).UInt32(0);
                case Stat:
                case Lstat:
                    return AttrsReply(id, Info(Inside(request.String())));
                case Fstat:
                    return AttrsReply(id, Info(File(request).Name));
                case Setstat:
                    SetAttributes(Inside(request.String()), request);
                    return StatusReply(id, Ok);
                case Fsetstat:
                    SetAttributes(File(request).Name, request);
                    return StatusReply(id, Ok);
                case Open:
                    path = request.String();
                    var flags = request.UInt32();
                    var write = (flags & (OpenWrite | OpenAppend)) != 0;
                    full = write ? _server.DecideUpload(_user, path) : _server.DecideDownload(_user, path);
                    var mode = (flags & OpenExclusive) != 0 ? FileMode.CreateNew
                        : (flags & OpenCreate) != 0 ? (flags & OpenTruncate) != 0 ? FileMode.Create : FileMode.OpenOrCreate
                        : (flags & OpenTruncate) != 0 ? FileMode.Truncate : FileMode.Open;
                    return NewHandle(id, new FileStream(full, mode, write ? FileAccess.ReadWrite : FileAccess.Read));
                case Read:
                    var reader = File(request);
                    reader.Position = (long)request.UInt64();
                    var buffer = new byte[Math.Min(request.UInt32(), 65536)];
                    var count = reader.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                        return StatusReply(id, Eof);
                    return new Writer(Data, id).String(buffer, count);
                case Write:
                    var writer = File(request);
                    writer.Position = (long)request.UInt64();
                    var data = request.Bytes();
                    writer.Write(data, 0, data.Length);
                    return StatusReply(id, Ok);
                case Close:
                    var handle = request.String();
                    (_handles[handle] as IDisposable)?.Dispose();
                    _handles.Remove(handle);
                    return StatusReply(id, Ok);
                case Opendir:
                    full = _server.DecideListDir(_user, request.String());
                    return NewHandle(id, new Queue<FileSystemInfo>(new DirectoryInfo(full).GetFileSystemInfos()));
                case Readdir:
                    var entries = (Queue<FileSystemInfo>)_handles[request.String()];
                    if (entries.Count == 0)
                        return StatusReply(id, Eof);
                    var batch = Math.Min(entries.Count, 100);
                    var names = new Writer(Name, id).UInt32((uint)batch);
                    for (var i = 0; i < batch; i++)
                    {
                        var entry = entries.Dequeue();
                        var folder = entry is DirectoryInfo;
                        var longName = string.Format("{0}rw-r--r-- 1 owner group {1,10} {2:MMM dd HH:mm} {3}", folder ? 'd' : '-',
                            folder ? 0 : ((FileInfo)entry).Length, entry.LastWriteTime, entry.Name);
                        WriteAttrs(names.String(entry.Name).String(longName), entry);
                    }
                    return names;
                case Remove:
                    full = _server.DecideDelete(_user, request.String());
                    if (!System.IO.File.Exists(full))
                        throw new FileNotFoundException("No such file");
                    System.IO.File.Delete(full);
                    return StatusReply(id, Ok);
                case Mkdir:
                    full = _server.DecideMakeDir(_user, request.String());
                    if (Directory.Exists(full) || System.IO.File.Exists(full.TrimEnd(Path.DirectorySeparatorChar)))
                        throw new IOException("Already exists");
                    Directory.CreateDirectory(full);
                    return StatusReply(id, Ok);
                case Rmdir:
                    Directory.Delete(_server.DecideRemoveDir(_user, request.String()), false);
                    return StatusReply(id, Ok);
                case Rename:
                    path = request.String();
                    _server.DecideRename(_user, path, request.String(), out full, out var newName);
                    if (Directory.Exists(full))
                        Directory.Move(full, newName);
                    else
                        System.IO.File.Move(full, newName);
                    return StatusReply(id, Ok);
                default:
                    return StatusReply(id, OpUnsupported, "Unsupported request");
            }
        }

        private string Home()
        {
            return Path.GetFullPath(_user.HomeDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>The full path of a client's path; requests that raise no event answer only inside the home folder.</summary>
        private string Inside(string path)
        {
            var full = wodSSHDComClass.Resolve(_user, path, true);
            if (!full.StartsWith(Home(), StringComparison.Ordinal))
                throw new UnauthorizedAccessException("Permission denied");
            return full;
        }

        private static FileSystemInfo Info(string full)
        {
            var trimmed = full.TrimEnd(Path.DirectorySeparatorChar);
            if (Directory.Exists(full))
                return new DirectoryInfo(full);
            if (System.IO.File.Exists(trimmed))
                return new FileInfo(trimmed);
            throw new FileNotFoundException("No such file");
        }

        private FileStream File(Reader request)
        {
            return (FileStream)_handles[request.String()];
        }

        private Writer NewHandle(uint id, object value)
        {
            var handle = (++_nextHandle).ToString();
            _handles[handle] = value;
            return new Writer(Handle, id).String(handle);
        }

        /// <summary>Applies the times that a client sets; sizes, owners and permissions are left.</summary>
        private static void SetAttributes(string full, Reader request)
        {
            var flags = request.UInt32();
            if ((flags & AttrSize) != 0)
                request.UInt64();
            if ((flags & AttrUidGid) != 0)
                request.UInt64();
            if ((flags & AttrPermissions) != 0)
                request.UInt32();
            if ((flags & AttrTimes) != 0)
            {
                var trimmed = full.TrimEnd(Path.DirectorySeparatorChar);
                System.IO.File.SetLastAccessTimeUtc(trimmed, FromUnixTime(request.UInt32()));
                System.IO.File.SetLastWriteTimeUtc(trimmed, FromUnixTime(request.UInt32()));
            }
        }

        private static DateTime FromUnixTime(uint seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        private static uint ToUnixTime(DateTime time)
        {
            return (uint)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static Writer WriteAttrs(Writer writer, FileSystemInfo info)
        {
            var folder = info is DirectoryInfo;
            return writer.UInt32(AttrSize | AttrPermissions | AttrTimes)
                .UInt64(folder ? 0 : (ulong)((FileInfo)info).Length)
                .UInt32(folder ? 0x41EDu : 0x81A4u)
                .UInt32(ToUnixTime(info.LastAccessTime))
                .UInt32(ToUnixTime(info.LastWriteTime));
        }

        private static Writer AttrsReply(uint id, FileSystemInfo info)
        {
            return WriteAttrs(new Writer(Attrs, id), info);
        }

        private static Writer StatusReply(uint id, uint code, string message = "")
        {
            return new Writer(Status, id).UInt32(code).String(message).String(string.Empty);
        }

        private byte[] ReadPacket()
        {
            var length = ReadExactly(4);
            if (length == null)
                return null;
            return ReadExactly((int)new Reader(length).UInt32());
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = _stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private void Send(Writer reply)
        {
            var body = reply.ToArray();
            var packet = new Writer().UInt32((uint)body.Length).ToArray().Concat(body).ToArray();
            _stream.Write(packet, 0, packet.Length);
            _stream.Flush();
        }

        /// <summary>SFTP's big-endian packet fields.</summary>
        private class Reader
        {
            private readonly byte[] _data;
            private int _position;

            public Reader(byte[] data)
            {
                _data = data;
            }

            public byte Byte()
            {
                return _data[_position++];
            }

            public uint UInt32()
            {
                uint value = 0;
                for (var i = 0; i < 4; i++)
                    value = (value << 8) | Byte();
                return value;
            }

            public ulong UInt64()
            {
                return ((ulong)UInt32() << 32) | UInt32();
            }

            public byte[] Bytes()
            {
                var length = (int)UInt32();
                var bytes = new byte[length];
                Array.Copy(_data, _position, bytes, 0, length);
                _position += length;
                return bytes;
            }

            public string String()
            {
                return Encoding.UTF8.GetString(Bytes());
            }
        }

        private class Writer
        {
            private readonly MemoryStream _data = new MemoryStream();

            public Writer()
            {
            }

            public Writer(byte type)
            {
                _data.WriteByte(type);
            }

            public Writer(byte type, uint id) : this(type)
            {
                UInt32(id);
            }

            public Writer UInt32(uint value)
            {
                for (var shift = 24; shift >= 0; shift -= 8)
                    _data.WriteByte((byte)(value >> shift));
                return this;
            }

            public Writer UInt64(ulong value)
            {
                return UInt32((uint)(value >> 32)).UInt32((uint)value);
            }

            public Writer String(byte[] bytes, int count)
            {
                UInt32((uint)count);
                _data.Write(bytes, 0, count);
                return this;
            }

            public Writer String(string value)
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                return String(bytes, bytes.Length);
            }

            public byte[] ToArray()
            {
                return _data.ToArray();
            }
        }
    }
}
