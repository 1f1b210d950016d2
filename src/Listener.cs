using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValteMex.Sftp.Shared;
using ValteMex.Logging;
using wodSSHDComLIB;

namespace ValteMex.Sftp.Service
{
	class Listener : IDisposable
	{
		private static readonly Log myLog = new Log(typeof(Listener));

		public Listener()
		{
			_servers = new Dictionary<IPAddress, wodSSHDComClass>();
			_rwl = new ReaderWriterLock();

		}

		public List<IPAddress> BoundAddresses
		{
			get
			{
				// Returns a copy of the keys, so callers can use it after the lock is released.
				_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
				try {
					var ips = new List<IPAddress>();
					if (_servers != null)
						ips.AddRange(_servers.Keys);
					return ips;
				} finally {
					_rwl.ReleaseReaderLock();
				}
			}
		}

		/// <summary>
		/// Stops the current servers and binds one new server per address chosen from the settings'
		/// subnets, on the settings' port.
		/// </summary>
		public void Reconfigure(SftpServerSettings settings)
		{
			_rwl.AcquireWriterLock(Timeout.Infinite);
			try {
				foreach (var server in _servers.Values)
					server.Stop();
				_servers.Clear();
				_settings = settings;
				foreach (var address in GetBindingAddresses(settings.Subnets)) {
					var server = new wodSSHDComClass();
					server.BindIP = address.ToString();
					server.LoginPassword += sshd_LoginPassword;
					server.ServiceRequest += sshd_ServiceRequest;
					server.ServiceStart += sshd_ServiceStart;
					server.SftpUploadFile += sshd_SftpUploadFile;
					server.SftpDownloadFile += sshd_SftpDownloadFile;
					server.SftpDeleteFile += sshd_SftpDeleteFile;
					server.SftpListDir += sshd_SftpListDir;
					server.SftpMakeDir += sshd_SftpMakeDir;
					server.SftpRemoveDir += sshd_SftpRemoveDir;
					server.SftpRename += sshd_SftpRename;
					ReloadPrivateKey(server);
					server.FIPS = FIPSHelper.FIPSRestrictionEnabled;
					if (myLog.IsDebugEnabled)
						server.DebugFile = GetSshdLogName();
					server.Start(settings.Port);
					LogWodData(server);
					_servers[address] = server;
				}
			} finally {
				_rwl.ReleaseWriterLock();
			}
		}

		/// <summary> Log detailed WOD SSHD server diagnostics. </summary>
		private void LogWodData(wodSSHDComClass sshd)
		{
			try {
				// Building the report reads many server properties, so it is done only when debug
				// logging is on.
				if (myLog.IsDebugEnabled)
					myLog.Debug(BuildDebugString(sshd));
			} catch (Exception ex) {
				myLog.Warn("Can't log WOD data.", ex);
			}
		}

		/// <summary> Build a string of WOD SSHD server diagnostics. </summary>
		private string BuildDebugString(wodSSHDComClass sshd)
		{
			var str = new System.Text.StringBuilder();
			str.AppendLine("WOD details:");
			AppendPropertyValue(str, "WOD SSHD Assembly Version", () => sshd.GetType().Assembly.GetName().Version);
			AppendPropertyValue(str, "WOD SSHD Assembly location", () => sshd.GetType().Assembly.Location);
			AppendPropertyValue(str, "Authentication", () => sshd.Authentication);
			AppendPropertyValue(str, "BannerText", () => sshd.BannerText);
			AppendPropertyValue(str, "BindIP", () => sshd.BindIP);
			AppendPropertyValue(str, "BufferSize", () => sshd.BufferSize);
			AppendPropertyValue(str, "DebugFile", () => sshd.DebugFile);
			AppendPropertyValue(str, "Encryption", () => sshd.Encryption);
			AppendPropertyValue(str, "EncryptionList", () => sshd.EncryptionList);
			AppendPropertyValue(str, "FIPS", () => sshd.FIPS);
			AppendPropertyValue(str, "HMacList", () => sshd.HMacList);
			AppendPropertyValue(str, "KeepAlives", () => sshd.KeepAlives);
			AppendPropertyValue(str, "KeyExchangeList", () => sshd.KeyExchangeList);
			AppendPropertyValue(str, "Language", () => sshd.Language);
			AppendPropertyValue(str, "MaxLoginAttempts", () => sshd.MaxLoginAttempts);
			AppendPropertyValue(str, "MonitorTransfers", () => sshd.MonitorTransfers);
			AppendPropertyValue(str, "MyHostname", () => sshd.MyHostname);
			AppendPropertyValue(str, "MyIP", () => sshd.MyIP);
			AppendPropertyValue(str, "Port", () => sshd.Port);
			AppendPropertyValue(str, "Protocol", () => sshd.Protocol);
			AppendPropertyValue(str, "ServerName", () => sshd.ServerName);
			AppendPropertyValue(str, "Shell", () => sshd.Shell);
			AppendPropertyValue(str, "Status", () => sshd.Status);
			AppendPropertyValue(str, "TerminalEmulation", () => sshd.TerminalEmulation);
			AppendPropertyValue(str, "Timeout", () => sshd.Timeout);
			AppendPropertyValue(str, "UseIPv6", () => sshd.UseIPv6);
			AppendPropertyValue(str, "Version", () => sshd.Version);
			return str.ToString().Trim();
		}

		/// <summary> Get the specified WOD SSHD property value and add to the specified string builder. </summary>
		private void AppendPropertyValue(System.Text.StringBuilder builder, string property, Func<object> getter)
		{
			try {
				// Each property is read on its own, so one failing getter costs a warning but not
				// the rest of the report.
				builder.AppendLine(string.Format("  {0}: {1}", property, getter()));
			} catch (Exception ex) {
				myLog.Warn("Can't get the " + property + " value.", ex);
			}
		}

		void sshd_ServiceStart(SSHUser user, int serviceindex, SSHServiceTypes servicetype, string servicename)
		{
			myLog.Info(string.Format("{0} {1} {2} {3} {4}", user.RemoteIP, user.Login, serviceindex, servicetype, servicename));
		}

		/// <summary>Method to determine if the user's requested path is a parent of original resolvedPath.</summary>
		/// <param name="user">SSHUser object specifying which user is requesting the action.</param>
		/// <param name="resolvedPath">Relative path.</param>
		/// <returns>True if the location specified by the relative path field is a parent of the requested resolvedPath, otherwise false.</returns>
		/// <remarks>
		///		This method returns true if the path specified by the relative path field is a parent of the resolvedPath. The absence of the relative path in the resolved path is a false return.
		/// </remarks>
		private bool IsParentDirectory(SSHUser user, string resolvedPath)
		{
			/* Determine the requested parent directory. */
			var dirName = Path.GetDirectoryName(resolvedPath);
			// Path.Combine returns dirName unchanged when it is rooted, so an absolute
			// resolvedPath is checked as it stands. A path with no directory part, such as a drive
			// root, throws here; the calling handler catches that, and the operation stays
			// refused.
			var parentDir = Path.GetFullPath(Path.Combine(user.HomeDir, dirName ?? throw new InvalidOperationException()));

			/* Break directory into directory component parts. */
			var userPath = new DirectoryInfo(user.HomeDir);
			var requestedPath = new DirectoryInfo(parentDir);

			// The check is case-insensitive, to match Windows paths. An operation in the home
			// folder itself passes.
			if (string.Compare(userPath.FullName, requestedPath.FullName, StringComparison.OrdinalIgnoreCase) == 0)
				return true;

			var originalDir = requestedPath;
			var ret = false;

			/* Check if old directory is above users home directory. */
			for (; originalDir.Parent != null; originalDir = originalDir.Parent) {
				/* If directories match, success. */
				if (string.Compare(originalDir.Parent.FullName, userPath.FullName, StringComparison.OrdinalIgnoreCase) == 0) {
					ret = true;
					break;
				}
			}

			return ret;
		}


		/// <summary>
		/// Every SFTP handler follows the same pattern: set refuse first, so an exception or an
		/// early return leaves the operation refused. Each one checks its own AllowedOps flag and
		/// containment inside the home folder.
		/// </summary>
		void sshd_SftpUploadFile(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
		{
			myLog.Debug("UploadFile user:" + user.Login);
			myLog.Debug("UploadFile relativePath:" + relativePath);
			myLog.Debug("UploadFile resolvedPath:" + resolvedPath);
			// The lock is acquired before the try block, so a one-second timeout throws out of the
			// handler without reaching ReleaseReaderLock.
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				/* Refuse operation by default. */
				action = SSHActions.RefuseOperation;

				/* Determine session type for log messages. */
				var sessionType = GetSessionType(user);

				/* Verify operation is allowed whilst not allowing escape from root directory. */
				if ((_settings.AllowedOps & ServerAuthOps.FileUpload) == ServerAuthOps.FileUpload &&
						IsParentDirectory(user, resolvedPath)) {
					/* If overwrite not allowed and file already exists, deny the upload. */
					if (File.Exists(resolvedPath) && !_settings.AllowFileOverwrite) {
						var msg = string.Format("File upload rejected (file already exists, auto-renaming disabled); user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
						myLog.InfoFormat("{0} {1} {2}", LogMessageType.UploadFileRefused, sessionType, msg);
						return;
					}

					/* Format log message. */
					var msgInitial = string.Format("User {0} from IP {1} uploading file to \"{2}\".", user.Login, user.RemoteIP, relativePath);

					/* By default file will be overwritten. */
					if (File.Exists(resolvedPath) && _settings.AutoRenameOnOverwrite) {
						/* If file already exists and setting is on, generate renamed filename. */
						var newName = string.Format("{0}\\{1}{2}", Path.GetDirectoryName(resolvedPath),
								Path.GetFileNameWithoutExtension(resolvedPath) + DateTime.Now.ToString("_MM-dd-yy_HH-mm-ss"), Path.GetExtension(resolvedPath));

						/* Move exising file to new name. */
						File.Move(resolvedPath, newName);

						/* Append rename info to log message. */
						msgInitial = msgInitial + string.Format(" Existing file renamed to {0}.", Path.GetFileName(newName));
					}

					/* Write log message. */
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.UploadFileAccepted, sessionType, msgInitial);

					/* Allow operation. */
					action = SSHActions.AllowOperation;
				}
				else {
					/* Format and write log message. */
					var msg = string.Format("File upload rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.UploadFileRefused, sessionType, msg);
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.UploadFileRefused, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_SftpRename(SSHUser user, string relativePath, ref string resolvedPath, ref string newName, ref SSHActions action)
		{
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				/* Refuse operation by default. */
				action = SSHActions.RefuseOperation;

				/* Determine session type for log messages. */
				var sessionType = GetSessionType(user);

				/* Verify operation is allowed whilst not allowing escape from root directory. */
				if ((_settings.AllowedOps & ServerAuthOps.Rename) == ServerAuthOps.Rename &&
						IsParentDirectory(user, resolvedPath) &&
						!string.IsNullOrEmpty(newName) &&
						IsParentDirectory(user, newName)) {
					/* Format and write log message. */
					var msg = string.Format("User {0} from IP {1} renaming file at \"{2}\" to \"{3}\".", user.Login, user.RemoteIP, relativePath, newName);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.RenameAccepted, sessionType, msg);

					/* Allow operation. */
					action = SSHActions.AllowOperation;
				}
				else {
					/* Format and write log message. */
					var msg = string.Format("Rename rejected; user {0} from IP {1}; path \"{2}\", new path \"{3}\".", user.Login, user.RemoteIP, relativePath, newName);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.RenameRejected, sessionType, msg);
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.RenameRejected, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_SftpRemoveDir(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
		{
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				/* Refuse operation by default. */
				action = SSHActions.RefuseOperation;

				/* Determine session type for log messages. */
				var sessionType = GetSessionType(user);

				/* Verify operation is allowed whilst not allowing escape from root directory. */
				if ((_settings.AllowedOps & ServerAuthOps.DeleteDir) == ServerAuthOps.DeleteDir &&
						IsParentDirectory(user, resolvedPath)) {
					/* Format and write log message. */
					var msg = string.Format("User {0} from IP {1} removing directory at \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.RemoveDirAccepted, sessionType, msg);

					/* Allow operation. */
					action = SSHActions.AllowOperation;
				}
				else {
					/* Format and write log message. */
					var msg = string.Format("Directory removal rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.RemoveDirRejected, sessionType, msg);
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.RemoveDirRejected, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_SftpMakeDir(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
		{
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				/* Refuse operation by default. */
				action = SSHActions.RefuseOperation;

				/* Determine session type for log messages. */
				var sessionType = GetSessionType(user);

				/* Verify operation is allowed whilst not allowing escape from root directory. */
				if ((_settings.AllowedOps & ServerAuthOps.MakeDir) == ServerAuthOps.MakeDir &&
						IsParentDirectory(user, resolvedPath)) {
					/* Format and write log message. */
					var msg = string.Format("User {0} from IP {1} creating directory at \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.MakeDirAccepted, sessionType, msg);

					/* Allow operation. */
					action = SSHActions.AllowOperation;
				}
				else {
					/* Format and write log message. */
					var msg = string.Format("Directory creation rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.MakeDirRejected, sessionType, msg);
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.MakeDirRejected, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_SftpListDir(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
		{
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				/* Refuse operation by default. */
				action = SSHActions.RefuseOperation;

				/* Determine session type for log messages. */
				var sessionType = GetSessionType(user);

				/* Verify operation is allowed whilst not allowing escape from root directory. */
				if ((_settings.AllowedOps & ServerAuthOps.FileListing) == ServerAuthOps.FileListing &&
						IsParentDirectory(user, resolvedPath)) {
					/* Format and write log message. */
					var msg = string.Format("User {0} from IP {1} listing directory at \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.ListFileAccepted, sessionType, msg);

					/* Allow operation. */
					action = SSHActions.AllowOperation;
				}
				else {
					/* Format and write log message. */
					var msg = string.Format("Directory listing rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.ListFileRejected, sessionType, msg);
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.ListFileRejected, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_SftpDownloadFile(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
		{
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				/* Refuse operation by default. */
				action = SSHActions.RefuseOperation;

				/* Determine session type for log messages. */
				var sessionType = GetSessionType(user);

				/* Verify operation is allowed whilst not allowing escape from root directory. */
				if ((_settings.AllowedOps & ServerAuthOps.FileDownload) == ServerAuthOps.FileDownload &&
						IsParentDirectory(user, resolvedPath)) {
					/* Format and write log message. */
					var msg = string.Format("User {0} from IP {1} downloading file at \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.DownloadFileAccepted, sessionType, msg);

					/* Allow operation. */
					action = SSHActions.AllowOperation;
				}
				else {
					/* Format and write log message. */
					var msg = string.Format("File download rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.DownloadFileRejected, sessionType, msg);
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.DownloadFileRejected, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_SftpDeleteFile(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
		{
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				/* Refuse operation by default. */
				action = SSHActions.RefuseOperation;

				/* Determine session type for log messages. */
				var sessionType = GetSessionType(user);

				/* Verify operation is allowed whilst not allowing escape from root directory. */
				if ((_settings.AllowedOps & ServerAuthOps.FileDelete) == ServerAuthOps.FileDelete &&
						IsParentDirectory(user, resolvedPath)) {
					/* Format and write log message. */
					var msg = string.Format("User {0} from IP {1} deleting file at \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.DeleteFileAccepted, sessionType, msg);

					/* Allow operation. */
					action = SSHActions.AllowOperation;
				}
				else {
					/* Format and write log message. */
					var msg = string.Format("File deletion rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.DeleteFileRejected, sessionType, msg);
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.DeleteFileRejected, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_ServiceRequest(SSHUser user, int serviceIndex, ref SSHServiceTypes serviceType, ref string servicePath, ref SSHActions action)
		{
			myLog.Info(string.Format("{0} {1} {2} {3} {4} {5}", user.RemoteIP, user.Login, serviceIndex, serviceType, servicePath, action));
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				// Tag records the first channel's session type. A later SFTP or SCP request on the
				// same login finds a SessionType already in Tag and is refused, so each session
				// carries one channel. Other service types are always refused.
				action = SSHActions.RefuseOperation;
				switch (serviceType) {
					case SSHServiceTypes.Sftp: {
							if (!_settings.AllowSftp)
								return;
							if (user.Tag is SessionType)
								return;
							action = SSHActions.AllowOperation;
							user.Tag = SessionType.Sftp;
							break;
						}
					case SSHServiceTypes.Scp: {
							if (!_settings.AllowScp)
								return;
							if (user.Tag is SessionType) {
								myLog.DebugFormat("User {0} from IP {1} is using a fancy-schmancy client that's opening multiple SSH channels.  Can't have that!", user.Login, user.RemoteIP);
								return;
							}
							action = SSHActions.AllowOperation;
							user.Tag = SessionType.Scp;
							break;
						}
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.RequestAccessRefused, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		void sshd_LoginPassword(SSHUser user, string login, string password, ref SSHActions action)
		{
			_rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
			try {
				action = SSHActions.RefuseOperation;
				if (_settings == null) {
					myLog.DebugFormat("Rejecting user {0} due to missing settings object.", login);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.LoginAccessRefused, SessionType.None, string.Format("Rejecting user {0} due to missing settings object.", login));
					return;
				}

				// Anonymous login accepts any name and password and skips the user list entirely.
				if (_settings.AllowAnonymousLogin) {
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.LoginAccessGranted, SessionType.None, string.Format("Authenticated user {0} from IP {1}.", login, user.RemoteIP));
					action = SSHActions.AllowOperation;
					// HomeDir must be set on every granted login, because IsParentDirectory
					// resolves every path against it.
					user.HomeDir = _settings.RootDirectory;
					return;
				}

				if (_settings.Users == null || _settings.Users.Count == 0) {
					myLog.DebugFormat("Rejecting user {0} due to not configured users list. Go to Configure -> Users tab and add users which are allowed to login.", login);
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.LoginAccessRefused, SessionType.None, "Rejecting user " + login + " due to not configured users list. Go to Configure -> Users tab and add users which are allowed to login.");
					return;
				}


				// Reaching this point requires a non-empty user list. Every user shares the same
				// root folder.
				if (_settings.Users.Validate(login, password)) {
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.LoginAccessGranted, SessionType.None, string.Format("Authenticated user {0} from IP {1}.", login, user.RemoteIP));
					action = SSHActions.AllowOperation;
					user.HomeDir = _settings.RootDirectory;
				} else {
					myLog.InfoFormat("{0} {1} {2}", LogMessageType.LoginAccessRefused, SessionType.None, string.Format("Authentication failed for user {0} from IP {1}; bad username or password.", login, user.RemoteIP));
				}
			} catch (Exception ex) {
				myLog.ErrorFormat("{0} {1}", LogMessageType.LoginAccessRefused, ex);
			} finally {
				_rwl.ReleaseReaderLock();
			}
		}

		private static string GetSshdLogName()
		{
			// A fresh GUID per call gives each debug log its own file.
			var logGuid = Guid.NewGuid();
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ValteMex\Sshd");
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			var name = "sshd_" + logGuid + ".txt";
			return Path.Combine(folder, name);
		}

		public void ReloadPrivateKey()
		{
			// With no servers there is nothing to restart, so the writer lock is not taken.
			if (_servers.Count == 0)
				return;
			// Waits without a timeout. Callbacks hold reader locks with a one-second timeout, so
			// they can fail while keys are swapped.
			_rwl.AcquireWriterLock(Timeout.Infinite);
			try {
				foreach (var server in _servers.Values) {
					// Each server is stopped before its keys change and restarted on the same
					// port. An exception here leaves the remaining servers untouched and this one
					// stopped.
					server.Stop();
					ReloadPrivateKey(server);
					server.Start(server.Port);
				}
			} finally {
				_rwl.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Opens the private key file if exists or generates the new one if not and
		/// assigns the private key to the specified server.
		/// </summary>
		/// <param name="server">An instance of a <see cref="wodSSHDComClass"/> that will use the specified private key.</param>
		private void ReloadPrivateKey(wodSSHDComClass server)
		{
			// RSA is loaded before DSS; each is skipped unless its name appears in
			// ServiceSettings.Default.Keys.
			ReloadPrivateKey(server, SSHKeyTypes.Base64SSH2RSA);
			ReloadPrivateKey(server, SSHKeyTypes.Base64SSH2DSS);
		}
		
		/// <summary>
		/// Opens the specified private key type or generates it if not exists
		/// and assigns the private key to the specified server.
		/// </summary>
		/// <param name="server">An instance of a <see cref="wodSSHDComClass"/> that will use the specified private key.</param>
		/// <param name="keyType">A type of the key to assign to the server.</param>
		private void ReloadPrivateKey(wodSSHDComClass server, SSHKeyTypes keyType)
		{
			if(server == null)
				throw new ArgumentNullException("server");
			switch (keyType) {
				case SSHKeyTypes.Base64SSH2DSS:
					if (!ServiceSettings.Default.Keys.Contains("dsa"))
						return;
					break;
				case SSHKeyTypes.Base64SSH2RSA:
					if (!ServiceSettings.Default.Keys.Contains("rsa"))
						return;
					break;
				case SSHKeyTypes.Base64SSH2ECDSA:
					if (!ServiceSettings.Default.Keys.Contains("ecdsa"))
						return;
					break;
			}
			var file = GetPrivateKeyPath(keyType);
			// An existing file is always loaded as it is. Only a missing file triggers generation
			// of a 2048-bit RSA key (a DSS key stays 1024-bit, the only size ssh-dss allows),
			// which is then saved to that path for the next start.
			if (File.Exists(file)) {
				server.Keys.Load(file, null);
			} else {
				try {
					server.Keys.Generate(keyType, keyType == SSHKeyTypes.Base64SSH2RSA ? 2048 : 1024);
					server.Keys.Save(keyType, file, null);
				} catch(Exception e) {
					// Logged for diagnosis and rethrown so the caller sees the failure.
					myLog.DebugFormat("Caught exception generating private key:{0}{1}", Environment.NewLine, e);
					throw;
				}
			}
		}

		/// <summary> Get the path to the appropriate file based on the specified key type. </summary>
		/// <remarks> This will become very important post migration due to the shared settings directory between components and SAM version. </remarks>
		private static string GetPrivateKeyPath(SSHKeyTypes keyType)
		{
			var folder = Path.GetDirectoryName(SftpConstants.GetFullPathToSettings());
			var path = string.Empty;
			// Only RSA and DSS have key files; any other type throws. Both files sit in the folder
			// that holds the settings file.
			switch (keyType) {
				case SSHKeyTypes.Base64SSH2RSA:
					path = Path.Combine(folder, "sftp.rsa");
					break;
				case SSHKeyTypes.Base64SSH2DSS:
					path = Path.Combine(folder, "sftp.dsa");
					break;
				default:
					throw new ApplicationException("Unsupported key type");
			}
			return path;
		}

		/// <summary>
		/// Obtains a list of network card Addresses and
		/// returns only those which are in one of the specified
		/// subnets.
		/// </summary>
		/// <param name="strNets">
		/// An array of strings of specified subnets. Each string
		/// must be in the form "ipadress","ipadress/cidrformat"
		/// or be empty.
		/// </param>
		/// <returns>
		/// A collection of <see cref="IPAddress"/>
		/// objects contain which contained in the
		/// bounding subnets or empty collection if
		/// nothing was found.
		/// </returns>
		private static IEnumerable<IPAddress> GetBindingAddresses(IEnumerable<string> strNets)
		{
			var nets = ConvertNets(strNets);
			// After ConvertNets, a wildcard means the dictionary holds only Any (and IPv6Any if
			// supported), so those keys are returned as they are.
			if (nets.ContainsKey(IPAddress.Any)) {
				// Return a list of all available addresses.
				return nets.Keys;
			} else {
				var newIPs = new List<IPAddress>();
				// An empty host name makes the lookup return the local machine's own addresses.
				var ipHostInfo = Dns.GetHostEntry(string.Empty);
				foreach (var address in ipHostInfo.AddressList) {
					// Each local address is added at most once, on the first subnet that contains
					// it.
					foreach (var net in nets.Keys) {
						var cidr = nets[net];
						if (BelongsToSubnet(address, net, cidr)) {
							if (newIPs.Contains(address))
								break;
							newIPs.Add(address);
							break;
						}
					}
				}
				// Won't be able to connect without localhost (at least for sftp)
				if (!newIPs.Contains(IPAddress.Loopback))
					newIPs.Add(IPAddress.Loopback);
				// And, don't forget IPv6
				if (Socket.OSSupportsIPv6 && !newIPs.Contains(IPAddress.IPv6Loopback))
					newIPs.Add(IPAddress.IPv6Loopback);
				return newIPs;
			}
		}

		/// <summary>
		/// Converts a string of subnets into an array of
		/// <see cref="IPAddress"/> objects by converting
		/// from CIDR notation.
		/// </summary>
		/// <param name="nets">
		/// An array of strings of specified subnets. Each element string
		/// must be in the form "ipadress","ipadress/cidrformat",
		/// be empty or silently ignored.
		/// </param>
		/// <returns>
		/// A dictionary of <see cref="IPAddress"/>
		/// as a key with a cidr (int) masks
		/// or empty collection.
		/// </returns>
		private static Dictionary<IPAddress, int> ConvertNets(IEnumerable<string> nets)
		{
			// The address is the key, so a repeated address keeps the mask of its last occurrence.
			var netList = new Dictionary<IPAddress, int>();
			foreach (var n in nets) {
				if (string.IsNullOrEmpty(n) || n.Trim().Length == 0)
					continue;
				IPAddress address = null;
				// An entry with a slash is kept only if it has exactly one slash, a parseable
				// address and a numeric mask; anything else is skipped silently. The address part
				// is not trimmed here, unlike the bare form below.
				if (n.Contains("/")) {
					var parts = n.Split('/');
					if (parts.Length == 2 && IPAddress.TryParse(parts[0], out address)) {
						ushort cidrMask = 0;
						if (ushort.TryParse(parts[1], out cidrMask)) {
							switch (address.AddressFamily) {
								case AddressFamily.InterNetwork:
									cidrMask = Math.Min((ushort)32, cidrMask);
									break;
								case AddressFamily.InterNetworkV6:
									// IPv6 entries are dropped when the OS cannot use IPv6; other
									// address families are always dropped.
									if (!Socket.OSSupportsIPv6)
										continue;
									cidrMask = Math.Min((ushort)128, cidrMask);
									break;
								default:
									continue;
							}
							netList[address] = cidrMask;
						}
					}
				} else if (IPAddress.TryParse(n.Trim(), out address)) {
					ushort cidrMask = 0;
					switch (address.AddressFamily) {
						case AddressFamily.InterNetwork:
							// A bare address is a single-host network: /32 for IPv4 and /128 for
							// IPv6.
							cidrMask = 32;
							break;
						case AddressFamily.InterNetworkV6:
							if (!Socket.OSSupportsIPv6)
								continue;
							cidrMask = 128;
							break;
						default:
							continue;
					}
					netList[address] = cidrMask;
				}
			}
			// If either wildcard appears anywhere in the list, every specific entry is dropped so
			// the server binds to all addresses. IPv6Any is added only when the OS supports IPv6.
			if (netList.ContainsKey(IPAddress.Any) || netList.ContainsKey(IPAddress.IPv6Any)) {
				// Set to bind to protocol any.
				netList.Clear();
				netList[IPAddress.Any] = 0;
				if (Socket.OSSupportsIPv6)
					netList[IPAddress.IPv6Any] = 0;
			}
			return netList;
		}

		/// <summary>Allows to verify if the specified <see cref="IPAddress"/> belongs to the specified subnet.</summary>
		/// <param name="addr"><see cref="IPAddress"/> of an IP address to check.</param>
		/// <param name="net"><see cref="IPAddress"/> of a network to check.</param>
		/// <param name="cidrMask">An <see cref="Int32"/> value representing a network CIDR mask.</param>
		/// <returns>True if the IP address in subnet or false if not or if any parameter is invalid.</returns>
		private static bool BelongsToSubnet(IPAddress addr, IPAddress net, int cidrMask)
		{
			// Negative masks are treated as their absolute value, and masks that are too long are
			// clamped to the family width below.
			cidrMask = Math.Abs(cidrMask);
			// An IPv4 address never matches an IPv6 network, or the other way round.
			if (addr.AddressFamily != net.AddressFamily)
				return false;
			
			if (addr.AddressFamily == AddressFamily.InterNetwork) {
				cidrMask = Math.Min(cidrMask, 32);
				var mask32 = UInt32.MaxValue << (32 - cidrMask);
				byte[] netBytes = net.GetAddressBytes();
				//reverse them cause BitConverter act only on little endian machines.
				Array.Reverse(netBytes);
				UInt32 subnet = BitConverter.ToUInt32(netBytes, 0);
				// Remove host portion of the address.
				subnet = mask32 & subnet;
				byte[] ipAdressBytes = addr.GetAddressBytes();
				Array.Reverse(ipAdressBytes);
				UInt32 targetSubnet = BitConverter.ToUInt32(ipAdressBytes, 0);
				// So we have set both ip and subnet to point to network.
				// To check all we need to do is match.
				targetSubnet = targetSubnet & mask32;
				if (targetSubnet == subnet)
					return true;
				else
					return false;
			} else if (addr.AddressFamily == AddressFamily.InterNetworkV6) {
				cidrMask = Math.Min(cidrMask, 128);
				UInt64 mask64_1, mask64_2;
				mask64_1 = mask64_2 = UInt64.MaxValue;
				// A prefix of 64 or shorter leaves the whole low half as host bits, so only the
				// high half is compared. For example, /48 gives mask64_2 = MaxValue << 16.
				if (cidrMask <= 64) {
					mask64_1 = 0;
					mask64_2 <<= (64 - cidrMask);
				}
				else
					mask64_1 <<= (64 - (cidrMask % 64));
				byte[] netBytes = net.GetAddressBytes();
				//reverse them cause BitConverter act only on little endian machines.
				Array.Reverse(netBytes);
				// After reversal, bytes 0-7 hold the last eight bytes of the address, so subnet1
				// and mask64_1 cover the low 64 bits and subnet2 and mask64_2 cover the high 64
				// bits.
				UInt64 subnet1 = BitConverter.ToUInt64(netBytes, 0);
				UInt64 subnet2 = BitConverter.ToUInt64(netBytes, 8);
				// Remove host portion of the address.
				subnet1 &= mask64_1;
				subnet2 &= mask64_2;
				byte[] ipAdressBytes = addr.GetAddressBytes();
				Array.Reverse(ipAdressBytes);
				UInt64 targetSubnet1 = BitConverter.ToUInt64(ipAdressBytes, 0);
				UInt64 targetSubnet2 = BitConverter.ToUInt64(ipAdressBytes, 8);
				// Mask target subnet. Only part of it.
				targetSubnet1 &= mask64_1;
				targetSubnet2 &= mask64_2;
				// And compare.
				if (targetSubnet1 == subnet1 && targetSubnet2 == subnet2)
					return true;
				else
					return false;
			}
			return false;
		}

		/// <summary>
		/// Servers are stopped one by one, and a failure on one does not prevent the others from
		/// stopping. _servers becomes null afterwards; BoundAddresses then returns an empty list.
		/// </summary>
		public void Dispose()
		{
			if (_servers != null) {
				foreach (var val in _servers.Values) {
					try {
						val.Stop();
					} catch (Exception e) {
						myLog.DebugFormat("Caught exception during dispose, calling Close() on wodSSHDComClass:{0}{1}", Environment.NewLine, e);
					}
				}
				_servers = null;
			}
		}

		private Dictionary<IPAddress, wodSSHDComClass> _servers;

		private ReaderWriterLock _rwl;

		private SftpServerSettings _settings;

		/// <summary>
		/// Tag holds a SessionType only after ServiceRequest has granted a channel; before that,
		/// this returns None.
		/// </summary>
		private static SessionType GetSessionType(SSHUser user)
		{
			SessionType sessionType = SessionType.None;
			if (user.Tag is SessionType)
				sessionType = (SessionType)user.Tag;
			return sessionType;
		}
	}
}
