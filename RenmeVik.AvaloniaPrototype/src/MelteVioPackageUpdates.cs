/*
 * Finds out whether the program is installed as a DEB or RPM package on Linux and stages a newer
 * package for the matching tool. InstalledAsync asks dpkg-query or rpm for the installed version.
 * PrepareAsync copies a chosen file into a fresh temp directory while hashing it, and
 * DownloadAsync downloads an offered release into one. Both then validate the staged file with
 * dpkg-deb or rpmkeys and rpm, require it to be newer through dpkg or rpm's vercmp, and delete the
 * staging directory on failure. Every external tool runs through RunAsync with LC_ALL=C and a time
 * limit.
 */
using System.IO;
using System.Text.RegularExpressions;
using RenmeVik.Application.Software;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.Software;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Package tool of the installation: Apt for .deb, Dnf and Zypper for .rpm.</summary>
internal enum LinuxPackageManager { Apt, Dnf, Zypper }

internal sealed record LinuxInstallation(
 string Version,
 string? Release,
 LinuxPackageManager Manager)
{
 /// <summary>
 /// Any manager other than Apt means an RPM-based installation.
 /// </summary>
 public bool IsRpm=>Manager!=LinuxPackageManager.Apt;
 public string Extension=>IsRpm?".rpm":".deb";
 public string PackageType=>IsRpm?"RPM":"DEB";
 /// <summary>
 /// Version 1.2.3 with release 4 gives 1.2.3-4, and DEB installations have no release.
 /// </summary>
 public string PackageVersion=>Release is null?Version:$"{Version}-{Release}";
 /// <summary>
 /// Apt and Dnf become APT and DNF.
 /// </summary>
 public string CommandLabel=>Manager is LinuxPackageManager.Zypper
  ?"Zypper"
  :Manager.ToString().ToUpperInvariant();
}

internal sealed record LinuxUpdatePackage(
 DirectoryInfo Staging,
 string Path,
 string Version,
 string Sha256,
 LinuxPackageManager Manager)
{
 /// <summary>
 /// The path is wrapped in single quotes, and each embedded quote becomes '"'"' (close,
 /// double-quoted quote, reopen). The -- stops a path that starts with - from being read as an
 /// option.
 /// </summary>
 public string InstallCommand=>(Manager switch
 {
  LinuxPackageManager.Dnf=>"sudo dnf --setopt=localpkg_gpgcheck=1 install -- ",
  LinuxPackageManager.Zypper=>"sudo zypper install --recommends -- ",
  _=>"sudo apt install -- ",
 })+"'"+Path.Replace("'","'\"'\"'")+"'";
}

internal static class LinuxPackageUpdates
{
 const string Name="meltevio-linux";
 const string DebArchitecture="amd64";
 const string RpmArchitecture="x86_64";
 const string Rpm="/usr/bin/rpm";
 const string RpmKeys="/usr/bin/rpmkeys";
 /// <summary>
 /// Tab-separated name, epoch, version, release and arch, and ReadRpmAsync accepts only this exact
 /// shape.
 /// </summary>
 const string RpmQuery="%{NAME}\\t%{EPOCHNUM}\\t%{VERSION}\\t%{RELEASE}\\t%{ARCH}\\n";
 const long MaxPackageBytes=512L*1024*1024;
 static readonly Regex DebVersion=new(@"\A[0-9][0-9A-Za-z.+:~\-]{0,127}\z");
 /// <summary>
 /// Exactly three numeric parts of up to four digits each, such as 1.2.3.
 /// </summary>
 static readonly Regex RpmVersion=new(@"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z");
 /// <summary>
 /// Release 1 to 9999, with an optional lowercase suffix such as 4.fc40.
 /// </summary>
 static readonly Regex RpmRelease=new(@"\A[1-9][0-9]{0,3}(?:\.[a-z0-9]{1,32})?\z");

 public static async Task<LinuxInstallation?> InstalledAsync()
 {
  if (!OperatingSystem.IsLinux())
   return null;
  if (File.Exists("/usr/bin/dpkg-query"))
  {
   var (exit,output)=await RunAsync(
    "/usr/bin/dpkg-query",
    "--show",
    "--showformat=${db:Status-Status}\\t${Version}\\t${Architecture}\\n",
    Name);
   // Counts only if dpkg reports the package installed for amd64 with a well-formed version.
   // Otherwise the RPM check below still runs.
   if (exit==0
    &&output.Trim().Split('\t') is["installed",var version,DebArchitecture]
    &&DebVersion.IsMatch(version))
    return new LinuxInstallation(version,null,LinuxPackageManager.Apt);
  }
  if (!File.Exists(Rpm)||!File.Exists(RpmKeys))
   return null;
  // Zypper wins when both zypper and dnf exist, and with neither there is no supported RPM
  // installation.
  var manager=File.Exists("/usr/bin/zypper")
    ?LinuxPackageManager.Zypper
    :File.Exists("/usr/bin/dnf")?LinuxPackageManager.Dnf:(LinuxPackageManager?)null;
  return manager is null?null:await ReadRpmAsync(
   manager.Value,
   "--query","--queryformat",RpmQuery,Name);
 }

 public static async Task<LinuxUpdatePackage> PrepareAsync(string source,string expectedSha256)
 {
  var installed=await RequireInstallationAsync();
  // Checked before any copying, so a malformed checksum never creates a staging directory.
  if (expectedSha256.Length!=64||!expectedSha256.All(Uri.IsHexDigit))
   throw new DomainValidationException("Die SHA-256-Prüfsumme muss aus 64 Hexadezimalzeichen bestehen.");
  if (!Path.GetExtension(source).Equals(installed.Extension,StringComparison.OrdinalIgnoreCase))
   throw new DomainValidationException($"Wählen Sie eine {installed.PackageType}-Datei aus.");
  using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2));
  var staging=Directory.CreateTempSubdirectory("meltevio-update-");
  var stagedPath=System.IO.Path.Combine(staging.FullName,Name+installed.Extension);
  try
  {
   var hash=await CopyAndHashAsync(source,stagedPath,timeout.Token);
   if (!hash.Equals(expectedSha256,StringComparison.OrdinalIgnoreCase))
    throw new DomainValidationException("Die SHA-256-Prüfsumme stimmt nicht mit der ausgewählten Datei überein.");
   var package=await ValidatePackageAsync(stagedPath,installed);
   return new(staging,stagedPath,package.PackageVersion,hash,installed.Manager);
  }
  catch
  {
   // On any failure the staging directory and its copy are removed before rethrowing. On success,
   // the returned package refers to the directory.
   staging.Delete(true);
   throw;
  }
 }

 /// <summary>
 /// The offer takes the installed manager, so the comparison uses the installed package type.
 /// </summary>
 public static Task<bool> IsNewerAsync(UpdateRelease available,LinuxInstallation installed)
  =>IsNewerAsync(new LinuxInstallation(
   available.Version,
   available.RpmRelease,
   installed.Manager),installed);

 static async Task<bool> IsNewerAsync(LinuxInstallation available,LinuxInstallation installed)
 {
  if (installed.IsRpm)
  {
   // Both parts are validated before they are placed in the rpm --eval expression.
   if (!RpmVersion.IsMatch(available.Version)||!RpmRelease.IsMatch(available.Release??""))
    throw new InvalidDataException("Ungültige RPM-Paketversion.");
   var version=await CompareRpmAsync(available.Version,installed.Version);
   // Release counts only on equal versions: offer 1.2.3-5 against 1.2.3-4 gives 0 for the
   // versions, then 1 for 5 against 4, so it is newer.
   if (version==0)
    version=await CompareRpmAsync(available.Release!,installed.Release!);
   return version>0;
  }
  var result=(await RunAsync(
   "/usr/bin/dpkg","--compare-versions",available.Version,"gt",installed.Version)).ExitCode;
  // dpkg --compare-versions exits 0 when the relation holds and 1 when it does not. Any other code
  // is an error.
  if (result is not(0 or 1))
   throw new IOException("Die Paketversionen konnten nicht verglichen werden.");
  return result==0;
 }

 public static async Task<LinuxUpdatePackage> DownloadAsync(
  HttpUpdateSource source,
  UpdateRelease release)
 {
  var installed=await RequireInstallationAsync();
  // The offer must carry an RPM release exactly when the installation is RPM-based.
  if (installed.IsRpm!=(release.RpmRelease is not null))
   throw new InvalidDataException("Das Updateangebot passt nicht zur installierten Paketart.");
  using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(10));
  var staging=Directory.CreateTempSubdirectory("meltevio-update-");
  var stagedPath=System.IO.Path.Combine(staging.FullName,Name+installed.Extension);
  try
  {
   await source.DownloadLinuxPackageAsync(release,stagedPath,timeout.Token);
   var package=await ValidatePackageAsync(stagedPath,installed);
   // The staged package's own metadata must match the offered version and release.
   if (package.Version!=release.Version||package.Release!=release.RpmRelease)
    throw new InvalidDataException("Die Paketversion stimmt nicht mit dem signierten Angebot überein.");
   return new(staging,stagedPath,package.PackageVersion,release.Sha256,installed.Manager);
  }
  catch
  {
   staging.Delete(true);
   throw;
  }
 }

 static async Task<LinuxInstallation> RequireInstallationAsync()
  =>await InstalledAsync()
   ?? throw new DomainValidationException("Für das Update muss AlvaVan als DEB- oder RPM-Paket installiert sein.");

 static async Task<LinuxInstallation> ValidatePackageAsync(string path,LinuxInstallation installed)
 {
  LinuxInstallation? package;
  if (installed.IsRpm)
  {
   // Checks the leading bytes before handing the file to rpmkeys.
   if (!HasRpmLead(path))
    throw new DomainValidationException("Die Datei ist kein RPM-Paket.");
   var (exit,output)=await RunAsync(
    RpmKeys,TimeSpan.FromMinutes(2),
    "--define","_pkgverify_level all","--checksig",path);
   // The _pkgverify_level setting makes rpmkeys verify all digests and signatures. Success needs
   // exit code 0 and output ending in " signatures OK", which LC_ALL=C keeps untranslated.
   if (exit!=0||!output.TrimEnd().EndsWith(" signatures OK",StringComparison.Ordinal))
    throw new InvalidDataException("Die RPM-Signatur konnte nicht bestätigt werden. Prüfen Sie den öffentlichen Paketschlüssel.");
   package=await ReadRpmAsync(installed.Manager,"--query","--package","--queryformat",RpmQuery,path)
    ?? throw new DomainValidationException("Die Datei ist kein AlvaVan-RPM-Paket für Linux x86_64.");
  }
  else
  {
   var (exit,output)=await RunAsync(
    "/usr/bin/dpkg-deb",
    "--show","--showformat=${Package}\\t${Version}\\t${Architecture}\\n",path);
   if (exit!=0
    ||output.Trim().Split('\t') is not[Name,var version,DebArchitecture]
    ||!DebVersion.IsMatch(version))
    throw new DomainValidationException("Die Datei ist kein AlvaVan-DEB-Paket für Linux amd64.");
   package=new LinuxInstallation(version,null,installed.Manager);
  }
  // Rejects reinstalling the same version and any downgrade.
  if (!await IsNewerAsync(package,installed))
   throw new DomainValidationException($"Das Paket ist nicht neuer als die installierte Version {installed.PackageVersion}.");
  return package;
 }

 static bool HasRpmLead(string path)
 {
  using var file=File.OpenRead(path);
  Span<byte> buffer=stackalloc byte[4];
  // A file shorter than four bytes fails the length test and does not throw.
  return file.ReadAtLeast(buffer,buffer.Length,throwOnEndOfStream:false)==buffer.Length
   &&buffer.SequenceEqual((ReadOnlySpan<byte>)[0xed,0xab,0xee,0xdb]);
 }

 static async Task<LinuxInstallation?> ReadRpmAsync(
  LinuxPackageManager manager,
  params string[] arguments)
 {
  var (exit,output)=await RunAsync(Rpm,arguments);
  // Needs name meltevio-linux, epoch 0, a valid version and release, and arch x86_64. Any mismatch
  // or tool error returns null instead of throwing.
  if (exit!=0||output.TrimEnd().Split('\t') is not[Name,"0",var version,var release,RpmArchitecture]
   ||!RpmVersion.IsMatch(version)||!RpmRelease.IsMatch(release))
   return null;
  return new LinuxInstallation(version,release,manager);
 }

 static async Task<int> CompareRpmAsync(string available,string installed)
 {
  var (exit,output)=await RunAsync(
   Rpm,"--eval",$"%{{lua:print(rpm.vercmp([[{available}]], [[{installed}]]))}}");
  if (exit!=0||!int.TryParse(output,out var result)||result is<-1 or>1)
   throw new IOException("Die RPM-Paketversionen konnten nicht verglichen werden.");
  return result;
 }

 static async Task<string> CopyAndHashAsync(
  string source,string target,CancellationToken ct)
 {
  await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,81920,true);
  var size=input.Length;
  // Size is checked up front and again while copying, because the file can grow after Length is
  // read.
  if (size<=0||size>MaxPackageBytes)
   throw new DomainValidationException("Das Updatepaket ist leer oder zu groß.");
  // CreateNew fails if the target already exists and never overwrites it.
  await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true);
  using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(
   System.Security.Cryptography.HashAlgorithmName.SHA256);
  var buffer=new byte[81920];
  int read;
  while ((read=await input.ReadAsync(buffer,ct))!=0)
  {
   if (output.Position+read>MaxPackageBytes)
    throw new DomainValidationException("Das Updatepaket ist zu groß.");
   // Hashes exactly the bytes written, so the checksum belongs to the staged copy that is
   // validated afterwards.
   hash.AppendData(buffer,0,read);
   await output.WriteAsync(buffer.AsMemory(0,read),ct);
  }
  return Convert.ToHexStringLower(hash.GetHashAndReset());
 }

 static Task<(int ExitCode,string Output)> RunAsync(string executable,params string[] arguments)
  =>RunAsync(executable,TimeSpan.FromSeconds(15),arguments);

 static async Task<(int ExitCode,string Output)> RunAsync(
  string executable,TimeSpan limit,params string[] arguments)
 {
  var info=new System.Diagnostics.ProcessStartInfo(executable)
  {
   UseShellExecute=false,
   RedirectStandardOutput=true,
   RedirectStandardError=true,
  };
  // The C locale keeps tool output in the format the parsing above expects.
  info.Environment["LC_ALL"]="C";
  foreach (var argument in arguments)
   info.ArgumentList.Add(argument);
  using var process=System.Diagnostics.Process.Start(info)
   ?? throw new IOException("Paketwerkzeug konnte nicht gestartet werden.");
  using var timeout=new CancellationTokenSource(limit);
  // Both pipes are read concurrently before the wait, so a tool that fills stderr cannot stall
  // while stdout is awaited.
  var output=process.StandardOutput.ReadToEndAsync(timeout.Token);
  var error=process.StandardError.ReadToEndAsync(timeout.Token);
  try
  {
   await process.WaitForExitAsync(timeout.Token);
   // Standard error is drained and then discarded.
   await error;
   return (process.ExitCode,await output);
  }
  catch (OperationCanceledException)
  {
   // On timeout the tool and its whole process tree are killed, and the timeout surfaces as
   // IOException.
   if (!process.HasExited)
    process.Kill(true);
   throw new IOException("Das Paketwerkzeug hat nicht rechtzeitig geantwortet.");
  }
 }
}
