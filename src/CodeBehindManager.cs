/*
 * Resolves, verifies and caches the code-behind object for SmartComponents. Initialize must run
 * first: it adds the built-in trusted entries, then appends entries decrypted with DPAPI from a
 * per-user file. GetCodeBehind checks a cache keyed by the component's CodeBehindLocation and
 * otherwise calls LoadCodeBehind. LoadCodeBehind finds the assembly as an asset or on disk, checks
 * its certificate key or file hash against the whitelist, and creates the named type. Unknown
 * signers are passed to VerifyingCertificate handlers; an Always answer is added to the whitelist
 * and written back to the file.
 */
namespace RobotStudio.Services.Modeling
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using ABB.Robotics.RobotStudio;
  using ABB.Robotics.RobotStudio.Diagnostics;
  using ABB.Robotics.RobotStudio.Stations;
  using System.Diagnostics;
  using System.Text;
  using static Win32;
  using System.Configuration;

  /// <summary>
  /// Helper class related to SmartComponent "Code-behind".
  /// </summary>
  public static class CodeBehindManager
  {
    /// <summary>
    /// Keyed by the raw CodeBehindLocation string, so components with the same location share one
    /// instance; a null result from a failed load is stored too, so that location is not retried.
    /// </summary>
    private static Dictionary<string, SmartComponentCodeBehind> m_codeBehindMap = new Dictionary<string, SmartComponentCodeBehind>();
    /// <summary>
    /// Set by Initialize; IsTrustedSignature rewrites the whitelist to this path when a handler
    /// answers Always.
    /// </summary>
    private static string m_whiteListPath;

    /// <summary>
    /// Event that is invoked after RobotStudio has failed to verify a certificate, of a component or asset code assembly
    /// If event handling is implemented, and the handler sets e.Trust = CertTrust.Always, then RobotStudio
    /// will allow the signature and remember the trust. Recommended implementation is to prompt the user on the screen
    /// and offer appropriate choices.
    ///
    /// If the handler sets e.Trust = CertTrust.Yes,  then RobotStudio
    /// will allow the signature and do not remember the trust.
    ///
    /// </summary>
    public static event EventHandler<VerifyingCertificateEventArgs> VerifyingCertificate;


    /// <summary>
    /// Initialization
    /// </summary>
    public static void Initialize(string localAppDataDirectory)
    {
      // Built-in entries are added before the saved ones, so they are present even when the saved
      // file is missing or cannot be decrypted; signed files are matched against these by the
      // string from GetPublicKeyString.
      m_certWhitelist.Add("30818902818100BE7BFE2183F4080A8ED793D539ADF02556678F62C55FF89CAAFFBC819A3095CA5BE4F5E633A90F38076A58F840B262290E610732CCC5DCD87088C4253AC23E4B30DD6DE430BFA892066194F7B25038104717182D9F341481B41D68D6B01A67C1F529D25B2929DC6AA87369537FD9FE2A0AF81D673635A89B1F180CDA2DB57B550203010001");
      m_certWhitelist.Add("3082010A02820101009F169443618222F84C3E641BCD833B84720B70AA4C9F9D80498E6E1AB574ED6A824DE71CBD64D291E4A2DE30025628983D2159A17E5EFAC8C4543433A4E7570C87AA2F23C9D3149F0AF701FA1F155D5193AEBD482101F4ED2B6A1AB6D870CF16894AB68EBED9D49235DF380D48AFE82709FF69BEF94F114842CF56194FDAA32A348FFFAC7FDA02D7BFE0026DF98F270E0D8F809BD3C3B9AA7C967E98205B706221DE05DE2115CA681B978459A1DCE86AE29062D24111BCB791DDCE824C7BA2A8F83CF40912108EED11CC30F55931E5F23685A997B25C51FAD47F6C04C5A619BC5D5922CBF2979DC0641415FC3D1A5E459253C82A3D501DB90BF4472FBB9FE1790203010001");
      m_certWhitelist.Add("3082010A0282010100D7D1F74B243F871EBCD74B2ACDF249731F908BDDD2AA3A48683C5927AB0711667A5E31FC3C4EC2C8B4866E16EA4CDBD42540BACCF1885143C46ADAF84B940B8E026EF4A7D808FEC00A93D8070CCC9720EE15365B921477DA3EB6B43657C12EF16D23ADC28331EFB76107F8D43C9F57274CA55F0A5CF24E00EC87114087F5411A50492295CEDA8338B6DC439BF891510F90AC7CDB3F913E7EB1C8FC8F37667B43B0BB72F07CDB08827CBEE53EB9C651D08030E97BB78893B6345FCE138043E98C84D51367811877F347E77CB8C39D8031C3C4FB08329AA74E1B14B1CA5DC84211090924A3B92774214F99C498B7C2DF83391F3CF5886A830B5F28B947493CE0C30203010001");


      m_whiteListPath = Path.Combine(localAppDataDirectory, "CertWhitelist.dat");
      try
      {
        if (File.Exists(m_whiteListPath))
        {
          // The file is decrypted under the current user's DPAPI scope with the fixed entropy; any
          // failure, such as a corrupt file, is logged and leaves only the built-in entries.
          var enc = ProtectedData.Unprotect(File.ReadAllBytes(m_whiteListPath), _dpapiEntropy, DataProtectionScope.CurrentUser);
          // One entry per line: blank lines are dropped and each entry is trimmed, so a trailing
          // newline or CR-LF endings do not produce bad entries.
          var set = Encoding.UTF8.GetString(enc).Split('\n').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim());
          m_certWhitelist.AddRange(set);
        }
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }
    }


    /// <summary>
    /// Returns the cached code-behind for the component's location and loads it only on first
    /// request; a load exception is logged and the null result is cached, so later calls for that
    /// location return null without trying again.
    /// </summary>
    public static SmartComponentCodeBehind GetCodeBehind(SmartComponent smartComp)
    {
      SmartComponentCodeBehind behind = null; ;

      // cache HashTable for lookup
      if (!m_codeBehindMap.TryGetValue(smartComp.CodeBehindLocation, out behind))
      {
        try
        {
          behind = LoadCodeBehind(smartComp);
        }
        catch (System.Exception ex)
        {
          ApplicationLogger.LogException(ex);
        }
        m_codeBehindMap.Add(smartComp.CodeBehindLocation, behind);
      }
      return behind;
    }


    /// <summary>
    /// Parses CodeBehindLocation as "TypeName, AssemblyName" and raises a component error on most
    /// failure paths before returning null. For example "My.Ns.Behind, MyLib.dll" gives typeName
    /// "My.Ns.Behind" and assemblyName "MyLib.dll"; only the first comma splits, so the assembly
    /// part may hold more commas.
    /// </summary>
    private static SmartComponentCodeBehind LoadCodeBehind(SmartComponent smartComp)
    {
      if (string.IsNullOrEmpty(smartComp.CodeBehindLocation))
      {
        return null;
      }

      string[] parts = smartComp.CodeBehindLocation.Split(new char[] { ',' }, 2);
      if (parts.Length != 2)
      {
        SmartComponentManager.RaiseError(new ErrorEventArgs(smartComp, ErrorCode.CodeBehindNotFound, smartComp.CodeBehindLocation));
        return null;
      }

      string typeName = parts[0].Trim();
      string assemblyName = parts[1].Trim();

      byte[] assemblyBytes = null;
      Asset asset;
      // An asset whose name matches the assembly part supplies raw bytes, which the load below
      // prefers over files on disk.
      if (smartComp.Assets.TryGetAsset(assemblyName, out asset))
      {
        assemblyBytes = asset.GetData();
      }

      // The $ProgramFiles$ token is expanded only after the asset lookup, so the asset key is
      // matched against the unexpanded name.
      assemblyName = assemblyName.Replace("$ProgramFiles$", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));

      // Search order for a file: the asset's original source, then the application base directory,
      // then the folder of the component's library file.
      string assemblyPath = asset != null ? asset.OriginalSource : string.Empty;
      if (!File.Exists(assemblyPath))
      {
        assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName);
      }
      if (!File.Exists(assemblyPath) && smartComp.Library != null)
      {
        assemblyPath = Path.Combine(smartComp.Library.FileInfo.DirectoryName, assemblyName);
      }

      Type type = null;
      // Embedded bytes are used unless a debugger is attached and a file on disk exists; in that
      // case the branches below are tried instead.
      if (assemblyBytes != null && (!File.Exists(assemblyPath) || !Debugger.IsAttached))
      {
        if (!VerifySignature(smartComp, assemblyBytes, assemblyName))
        {
          return null;
        }
        // GetType returns null rather than throwing when the type is missing, which the null check
        // below reports as not found.
        type = Assembly.Load(assemblyBytes).GetType(typeName);
      }
      else if (smartComp.CodeBehindLocation.StartsWith("RobotStudio.Services.Modeling.BuiltIn"))
      {
        // Maps an assembly part named SmartComponentServices to this namespace's assembly name;
        // Type.GetType with throwOnError false returns null on failure.
        type = Type.GetType(smartComp.CodeBehindLocation.Replace("SmartComponentServices", "RobotStudio.Services.Modeling"), false);
      }
      else if (smartComp.CodeBehindLocation.StartsWith("ABBInternal.SmartComponentServices.BuiltIn"))
      {
        // The namespace prefix is rewritten before the bare name, e.g.
        // "ABBInternal.SmartComponentServices.BuiltIn.X, SmartComponentServices" becomes
        // "RobotStudio.Services.Modeling.BuiltIn.X, RobotStudio.Services.Modeling"; in the other
        // order the prefix would become "ABBInternal.RobotStudio.Services.Modeling".
        type = Type.GetType(smartComp.CodeBehindLocation.Replace("ABBInternal.SmartComponentServices", "RobotStudio.Services.Modeling").Replace("SmartComponentServices", "RobotStudio.Services.Modeling"), false);
      }
      else if (File.Exists(assemblyPath))
      {
        // VerifySignature compares the path's prefix with the Program Files folders, so a relative
        // path has to be made absolute first or it would never match.
        assemblyPath = Path.GetFullPath(assemblyPath);
        if (!VerifySignature(smartComp, assemblyPath, assemblyName))
        {
          return null;
        }
        type = Assembly.LoadFrom(assemblyPath).GetType(typeName);
        if (Debugger.IsAttached)
        {
          Logger.AddMessage(new LogMessage("Loaded code-behind from " + assemblyPath, "Debug"));
        }
      }

      if (type == null)
      {
        SmartComponentManager.RaiseError(new ErrorEventArgs(smartComp, ErrorCode.CodeBehindNotFound, smartComp.CodeBehindLocation));
        return null;
      }

      SmartComponentCodeBehind codeBehind;
      try
      {
        // A type that does not derive from SmartComponentCodeBehind yields null through as and is
        // reported below; a constructor exception arrives wrapped in TargetInvocationException and
        // its inner message is reported.
        codeBehind = Activator.CreateInstance(type) as SmartComponentCodeBehind;
      }
      catch (TargetInvocationException ex)
      {
        Exception inner = ex.InnerException;
        SmartComponentManager.RaiseError(new ErrorEventArgs(smartComp, ErrorCode.CodeBehindException, ex, inner.Message));
        return null;
      }
      catch (Exception ex)
      {
        SmartComponentManager.RaiseError(new ErrorEventArgs(smartComp, ErrorCode.CodeBehindException, ex, ex.Message));
        return null;
      }

      if (codeBehind == null)
      {
        SmartComponentManager.RaiseError(new ErrorEventArgs(smartComp, ErrorCode.CodeBehindNotFound, smartComp.CodeBehindLocation));
      }
      return codeBehind;
    }


    /// <summary>
    /// The checks below need a file path, so the bytes go to a temporary file, which is deleted
    /// afterwards; a failed delete is ignored. The temp folder lies outside Program Files, so the
    /// early accept does not apply.
    /// </summary>
    private static bool VerifySignature(SmartComponent comp, byte[] assemblyBytes, string assemblyName)
    {
      string tmp = Path.GetTempFileName();
      File.WriteAllBytes(tmp, assemblyBytes);
      bool result = VerifySignature(comp, tmp, assemblyName);

      try
      {
        File.Delete(tmp);
      }
      catch { }

      return result;
    }


    private static bool VerifySignature(SmartComponent comp, string assemblyPath, string assemblyName)
    {
      // Files under either Program Files folder are accepted with no check; the separator is
      // appended so a sibling folder whose name merely starts the same does not match, and an
      // empty folder path is skipped so it cannot match every path.
      string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      if ((programFilesX86 != "" && assemblyPath.StartsWith(programFilesX86 + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
        || (programFiles != "" && assemblyPath.StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase)))
      {
        return true;
      }
      try
      {
        // Kolla om vi kontrollerar signaturen
        string skipCheck = ConfigurationManager.AppSettings["SkipAssetCodeVerification"];
        // Only a case-insensitive "true" skips verification, and the skip is still raised as a
        // component error.
        if (skipCheck != null && skipCheck.ToLowerInvariant() == "true")
        {
          SmartComponentManager.RaiseError(new ErrorEventArgs(comp, ErrorCode.CodeBehindSkippedVerification, assemblyName));
          return true;
        }

        bool signed = WinTrust.VerifySignature(assemblyPath);

        X509Certificate2 cert2 = signed ? new X509Certificate2(X509Certificate.CreateFromSignedFile(assemblyPath)) : null;

        // Without a valid signature the file's Base64 SHA-256 hash becomes the whitelist key, and
        // handlers receive a null Certificate.
        if (!signed || cert2 == null)
        {
          return IsTrustedSignature(ComputeFileHash(assemblyPath), null, comp.Name);
        }

        // For signed files the key is the certificate's public key string, so once it is listed
        // any file signed with that key is trusted.
        string signature = cert2.GetPublicKeyString();
        return IsTrustedSignature(signature, cert2, comp.Name);
      }
      catch (Exception ex)
      {
        // Any exception, such as an unreadable file, rejects the assembly.
        ApplicationLogger.LogError("VerifySignature() error: " + ex.ToString());
        return false;
      }
    }


    // called from both above methods.
    private static bool IsTrustedSignature(string signature, X509Certificate2 cert, string name)
    {

      // If already in table, confirm
      if (m_certWhitelist.Contains(signature))
      {
        return true;
      }
      else if (VerifyingCertificate != null)
      {

        // Handlers are called with a null sender and share one args object, so with several
        // subscribers the last value set for Trust decides; if none changes it, Trust stays No and
        // the assembly is rejected.
        var e = new VerifyingCertificateEventArgs(cert, name);
        VerifyingCertificate(null, e);
        if (e.Trust == VerifyingCertificateEventArgs.CertTrust.Always)
        {
          // The whole list, including built-in entries, is written back de-duplicated; a failed
          // write is logged, but trust is still granted for this session.
          m_certWhitelist.Add(signature);
          try
          {
            var fileData = string.Join("\n", m_certWhitelist.Distinct());
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(fileData), _dpapiEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(m_whiteListPath, enc);
          }
          catch (System.Exception ex)
          {
            ApplicationLogger.LogException(ex);
          }

          return true;
        }
        else if (e.Trust == VerifyingCertificateEventArgs.CertTrust.Yes)
        {
          // Yes trusts this load only; nothing is stored, so a later load with the same key asks
          // the handlers again.
          return true;
        }
      }

      return false;
    }


    // should be unique
    private static string ComputeFileHash(string file)
    {
      // The whole file is read into memory; the 32-byte digest becomes a 44-character Base64
      // string.
      var data = File.ReadAllBytes(file);
      return Convert.ToBase64String(_sha256.ComputeHash(data));
    }

    /// <summary>
    /// Certificate key strings and file hashes share one list; Contains is an ordinal,
    /// case-sensitive linear search.
    /// </summary>
    private static List<string> m_certWhitelist = new List<string>();
    private static Dictionary<SmartComponent, object> m_blockedComponents = new Dictionary<SmartComponent, object>();

    // placeholder entropy
    static byte[] _dpapiEntropy = { 0, 0, 0, 0, 0, 0 };
    static System.Security.Cryptography.SHA256 _sha256 = System.Security.Cryptography.SHA256.Create();
  }



  /// <summary>
  /// Passed to VerifyingCertificate handlers, which read Certificate and ComponentName and answer
  /// through Trust.
  /// </summary>
  public class VerifyingCertificateEventArgs : EventArgs
  {
    /// <summary>
    /// No rejects the assembly, Yes accepts it once, and Always accepts it and stores its key in
    /// the whitelist file.
    /// </summary>
    public enum CertTrust
    {
      No,
      Yes,
      Always
    }

    /// <summary>
    /// Trust starts as No, so a handler that does nothing rejects the assembly; cert is null when
    /// the file was checked by hash.
    /// </summary>
    public VerifyingCertificateEventArgs(X509Certificate2 cert, string name)
    {
      this.Trust = CertTrust.No;
      this.Certificate = cert;
      this.ComponentName = name;
    }

    public X509Certificate2 Certificate { get; private set; }
    public CertTrust Trust { get; set; }
    public string ComponentName { get; set; }
  }
}
