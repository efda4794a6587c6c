/*
 * Keeps the agent's machine-local state under ProgramData and its device signing key in the
 * machine key store. SecureDirectory limits agent folders to SYSTEM and Administrators before
 * state is written, and every state file read or write first refuses reparse points. Save and Read
 * move JSON state by atomic replacement, the setup lease serializes setup work through an
 * exclusive file handle, and NewKey creates a non-exportable P-256 signing key that OpenKey later
 * loads by name.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
namespace AlleRo.Agent;

/// <summary>Protected machine-local state.</summary>
public static class Storage
{
	public static string Root { get; } = Path.Combine(
	    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlleRo", "Agent");
	public static string ConfigPath => Path.Combine(Root, "device.json");
	public static string PendingKeyPath => Path.Combine(Root, "pending-key.json");
	public static bool Administrator => OperatingSystem.IsWindows() &&
	    new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
	public static bool LocalSystem
	{
		get
		{
			if (!OperatingSystem.IsWindows()) return false;
			using var identity = WindowsIdentity.GetCurrent();
			return identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
		}
	}

	/// <summary>Admin-owned inheritable protected ACL; caller cannot downgrade or self-elevate an existing path.</summary>
	public static void SecureDirectory(string path)
	{
		if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
		// MSI/Intune can create C:\ProgramData\AlleRo before the service. Secure each agent-owned parent too,
		// but never create or take ownership of arbitrary parents.
		var parent = Directory.GetParent(path);
		// Only a parent named AlleRo is secured, so the recursion stops below ProgramData or
		// Program Files and never changes those folders.
		if (parent is not null && parent.Name == "AlleRo") SecureDirectory(parent.FullName);
		var existed = Directory.Exists(path);
		Directory.CreateDirectory(path);
		var info = new DirectoryInfo(path);
		// The check runs after creation, so a reparse point placed at the fixed path is refused
		// before its ACL is changed.
		if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new AgentFault("UNSAFE_LOCAL_PATH");
		var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
		var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
		// An existing path must already be owned by Administrators or SYSTEM; a non-admin could pre-create the fixed path.
		if (existed)
		{
			var owner = info.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
			if (!admins.Equals(owner) && !system.Equals(owner)) throw new AgentFault("UNSAFE_LOCAL_PATH");
		}
		var security = new DirectorySecurity();
		// Protection is on and inherited rules are discarded, so the folder keeps only the SYSTEM
		// and Administrators rules below, which flow down to subfolders and files.
		security.SetAccessRuleProtection(true, false);
		security.SetOwner(admins);
		foreach (var identity in new[] { system, admins })
			security.AddAccessRule(new(identity, FileSystemRights.FullControl,
			    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
		info.SetAccessControl(security);
	}

	/// <summary>The signed Program Files payload must be read by standard users; writes stay SYSTEM/Administrators only.</summary>
	public static void SecureInstallDirectory(string path)
	{
		var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AlleRo", "Agent");
		if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
			throw new AgentFault("UNSAFE_LOCAL_PATH");
		SecureDirectory(path);
		var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
		var aclTarget = Directory.GetParent(path)!.FullName;
		// This runs after SecureDirectory, which replaces the whole ACL; reading the current ACL
		// and adding Users read access keeps the admin rules on both the AlleRo parent and the
		// Agent folder.
		foreach (var target in new[] { aclTarget, path })
		{
			var info = new DirectoryInfo(target);
			var security = info.GetAccessControl();
			security.AddAccessRule(new(users, FileSystemRights.ReadAndExecute,
			    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
			info.SetAccessControl(security);
		}
	}

	/// <summary>Refuses a state file that is a reparse point.</summary>
	public static void CheckFile(string path)
	{
		// A missing file passes, so new state files can still be created.
		if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			throw new AgentFault("UNSAFE_LOCAL_PATH");
	}

	/// <summary>Setup, setup recovery, pending-key and no-configuration reads share this one gate.</summary>
	public static FileStream AcquireSetupLease(bool prepareDirectory = true)
	{
		if (prepareDirectory) SecureDirectory(Root);
		var path = Path.Combine(Root, "setup.lock");
		CheckFile(path);
		try
		{
			// The lease lasts while the returned stream is open, and FileShare.None makes any
			// other opener fail with SETUP_BUSY; without prepareDirectory the file is opened
			// read-only and ACLs are left alone.
			return prepareDirectory
			    ? new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
			    : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
		}
		// A missing lock file or folder is no busy lease, so only other IO failures become SETUP_BUSY.
		catch (IOException caught) when (caught is not FileNotFoundException and not DirectoryNotFoundException)
		{
			throw new AgentFault("SETUP_BUSY");
		}
	}

	public static void Save<T>(string path, T value)
	{
		CheckFile(path);
		var temp = path + ".tmp";
		CheckFile(temp);
		// Writing a sibling temp file and moving it over the target means a reader sees either the
		// old or the new complete file.
		File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json));
		File.Move(temp, path, true);
	}

	public static T? Read<T>(string path)
	{
		CheckFile(path);
		// A missing file returns default, null for reference types, and each caller chooses
		// between an empty value and a fault.
		return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Wire.Json) : default;
	}

	public static Configuration Configuration() => Read<Configuration>(ConfigPath) ?? throw new AgentFault("NOT_ENROLLED");

	public static CngKey NewKey(string name)
	{
		// MachineKey places the key in the machine store where OpenKey finds it by name, and
		// ExportPolicy None keeps the private key from being exported.
		var key = CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
		{
			Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
			KeyCreationOptions = CngKeyCreationOptions.MachineKey,
			KeyUsage = CngKeyUsages.Signing,
			ExportPolicy = CngExportPolicies.None,
		});
		try
		{
			var descriptor = new System.Security.AccessControl.RawSecurityDescriptor("D:P(A;;GA;;;SY)(A;;GA;;;BA)");
			var binary = new byte[descriptor.BinaryLength];
			descriptor.GetBinaryForm(binary, 0);
			var result = NCryptSetProperty(key.Handle, "Security Descr", binary, binary.Length, 0x00000004);
			if (result != 0) throw new CryptographicException(result);
			return key;
		}
		catch
		{
			// Any failure deletes the persisted key, so no named key remains without its security
			// descriptor.
			key.Delete();
			key.Dispose();
			throw;
		}
	}

	public static ECDsaCng OpenKey(string name)
	{
		// A missing or inaccessible key surfaces as DEVICE_KEY_UNAVAILABLE.
		try { return new ECDsaCng(CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey)); }
		catch (CryptographicException) { throw new AgentFault("DEVICE_KEY_UNAVAILABLE"); }
	}

	[DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
	private static extern int NCryptSetProperty(SafeNCryptKeyHandle handle, string property, byte[] input, int size, int flags);
}
