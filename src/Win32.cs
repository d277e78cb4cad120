/*
 * Checks whether a file carries a valid signature by calling WinVerifyTrust from wintrust.dll.
 * VerifySignature copies a file-info block holding the path into unmanaged memory, points a
 * WinTrustData at it, and treats only a zero result as success. The enums and the two
 * sequential-layout classes mirror the native structures and constants the call reads, so their
 * field order and types must stay as they are.
 */
using System;
using System.Runtime.InteropServices;

namespace RobotStudio.Services.Modeling
{
	class Win32
	{
		/// <summary>
		/// Passing -1 as the window handle tells WinVerifyTrust that there is no interactive user.
		/// </summary>
		static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";
		/// <summary> 
		///Windows API call to verify the Authenticode signature on a file.
		/// </summary>
		[DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
		static extern WinVerifyTrustResult WinVerifyTrust([In] IntPtr hwnd, [In, MarshalAs (UnmanagedType.LPStruct)] Guid pgActionID, [In] WinTrustData pWVTData);

		public static class WinTrust
		{
			public static bool VerifySignature(string fileName)
			{
				WinTrustFileInfo fileInfo = new WinTrustFileInfo(fileName);
				IntPtr unmanagedFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
				// WinTrustData holds only a pointer, so the file info is copied into the new
				// block; fDeleteOld is false because the block is freshly allocated and holds
				// nothing to free.
				Marshal.StructureToPtr(fileInfo, unmanagedFileInfo, false);

				WinTrustData trustData = new WinTrustData();
				trustData.FileInfoPtr = unmanagedFileInfo;

				WinVerifyTrustResult result = WinVerifyTrust(INVALID_HANDLE_VALUE, new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2), trustData);
				// Keeps fileInfo reachable until the call returns, because its finalizer frees the
				// path string that the copied block still points to.
				GC.KeepAlive(fileInfo);
				// Only the block is freed here; the path string is released later by the
				// finalizer.
				Marshal.FreeHGlobal(unmanagedFileInfo);
				// Any nonzero result, including the listed error codes, gives false.
				return result == WinVerifyTrustResult.Success;
			}
		}

		enum WinVerifyTrustResult : uint
		{
			Success = 0,
			ProviderUnknown = 0x800b0001,
			ActionUnknown = 0x800b0002,
			SubjectFormUnknown = 0x800b0003,
			SubjectNotTrusted = 0x800b0004
		}

		#region HelperClasses

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		class WinTrustFileInfo
		{
			/// <summary>
			/// Fields are laid out in the order of the native file-info structure, and StructSize
			/// carries its marshalled size.
			/// </summary>
			UInt32 StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
			IntPtr pszFilePath;
			IntPtr hFile = IntPtr.Zero;
			IntPtr pgKnownSubject = IntPtr.Zero;

			public WinTrustFileInfo(string _filePath)
			{
				// The path is copied into COM task memory owned by this object and released only
				// by its finalizer.
				pszFilePath = Marshal.StringToCoTaskMemAuto(_filePath);
			}

			~WinTrustFileInfo()
			{
				Marshal.FreeCoTaskMem(pszFilePath);
			}
		}

		enum WinTrustDataRevocationChecks : uint
		{
			None = 0x00000000,
			WholeChain = 0x00000001
		}

		enum WinTrustDataChoice : uint
		{
			File = 1,
			Catalog = 2,
			Blob = 3,
			Signer = 4,
			Certificate = 5
		}

		enum WinTrustDataStateAction : uint
		{
			Ignore = 0x00000000,
			Verify = 0x00000001,
			Close = 0x00000002,
			AutoCache = 0x00000003,
			AutoCacheFlush = 0x00000004
		}

		[Flags]
		enum WinTrustDataProvFlags : uint
		{
			UseIe4TrustFlag = 0x00000001,
			NoIe4ChainFlag = 0x00000002,
			NoPolicyUsageFlag = 0x00000004,
			RevocationCheckNone = 0x00000010,
			RevocationCheckEndCert = 0x00000020,
			RevocationCheckChain = 0x00000040,
			RevocationCheckChainExcludeRoot = 0x00000080,
			SaferFlag = 0x00000100,
			HashOnlyFlag = 0x00000200,
			UseDefaultOsverCheck = 0x00000400,
			LifetimeSigningFlag = 0x00000800,
			CacheOnlyUrlRetrieval = 0x00001000,
		}

		enum WinTrustDataUIChoice : uint
		{
			All = 1,
			None = 2,
			NoBad = 3,
			NoGood = 4
		}

		enum WinTrustDataUIContext : uint
		{
			Execute = 0,
			Install = 1
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		class WinTrustData
		{
			public UInt32 StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
			public IntPtr PolicyCallbackData = IntPtr.Zero;
			public IntPtr SIPClientData = IntPtr.Zero;
			public WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
			public WinTrustDataRevocationChecks RevocationChecks = 0;
			public WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
			public IntPtr FileInfoPtr;
			public WinTrustDataStateAction StateAction = 0;
			public IntPtr StateData = IntPtr.Zero;
			public string URLReference = null;
			/// <summary>
			/// The defaults ask for no UI, no revocation checks, a file subject and no state to
			/// close afterwards, plus the Safer and lifetime-signing provider flags.
			/// </summary>
			public WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.SaferFlag | WinTrustDataProvFlags.LifetimeSigningFlag;
			public WinTrustDataUIContext UIContext = 0;
		}

		#endregion
	}
}
