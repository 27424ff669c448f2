/*
 * Validates, stores and reports a signed product license, and tracks a 30-day trial, keeping both
 * files in one per-user local application data folder. A key is two base64url segments, a JSON
 * payload and an RSA signature over it. Validation verifies the signature against a PEM public
 * key, then checks product and customer, expiry, the update-date format and the machine binding in
 * that order, turning any failure into a message and a false result. The status methods re-read
 * and re-validate the saved key on every call instead of caching it.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RALRANOR.Veresiye;

public static class LicenseService
{
 /// <summary>
 /// Shared by license.key and trial.json; Save and TrialAvailable create the folder before writing
 /// to it.
 /// </summary>
 static readonly string LicenseDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RALRANOR","Veresiye");
 static string LicensePath=>Path.Combine(LicenseDir,"license.key");
 static string TrialPath=>Path.Combine(LicenseDir,"trial.json");
 static string PublicKeyPath=>Path.Combine(AppContext.BaseDirectory,"Assets","license-public.pem");
 /// <summary>
 /// Prefers the registry MachineGuid and falls back to the machine name when the value is blank or
 /// the registry read throws. The prefixed value is hashed with SHA-256, and the first 16 uppercase
 /// hex characters (8 bytes) are kept.
 /// </summary>
 public static string MachineCode()
 {
  string raw=Environment.MachineName;
  try{using var k=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography",false);var guid=k?.GetValue("MachineGuid")?.ToString();if(!string.IsNullOrWhiteSpace(guid))raw=guid;}catch{}
  return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("RALRANOR-VERESIYE|"+raw)))[..16];
 }
 public static bool TryValidate(string key,out LicensePayload? license,out string message)=>TryValidateUsingPublicKey(key,PublicKeyPath,out license,out message);
 /// <summary>
 /// The key file is a parameter so that RequireSignedUpdateRights can check against the key inside
 /// an installed application folder. Every exception, including a missing PEM file or bad base64,
 /// is caught and its message returned.
 /// </summary>
 internal static bool TryValidateUsingPublicKey(string key,string publicKeyFile,out LicensePayload? license,out string message)
 {
  // The length limits are checked before decoding, so oversized input is rejected early. The
  // signature covers the raw payload bytes, so JSON is only parsed once the bytes are proven
  // signed.
  license=null;try{var parts=key.Trim().Split('.');if(parts.Length!=2||parts[0].Length>10240||parts[1].Length>2048)throw new InvalidDataException("Lisans anahtarının biçimi geçersiz.");var payloadBytes=Decode(parts[0]);var signature=Decode(parts[1]);using var rsa=RSA.Create();rsa.ImportFromPem(File.ReadAllText(publicKeyFile));if(!rsa.VerifyData(payloadBytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Lisans imzası geçersiz.");
  license=JsonSerializer.Deserialize<LicensePayload>(payloadBytes);if(license is null||license.Product!="RALRANOR-VERESIYE"||string.IsNullOrWhiteSpace(license.Customer)||string.IsNullOrWhiteSpace(license.LicenseId))throw new InvalidDataException("Lisansın ürün veya müşteri bilgisi geçersiz.");
  // A blank Expiration means the license never expires. Otherwise it is compared with today's
  // local date.
  LicenseUsagePolicy.RequireValidUsage(license.Expiration,DateOnly.FromDateTime(DateTime.Today));
  // UpdatesUntil is optional, and only its format is checked here; whether it has passed matters
  // only to update checks.
  if(!string.IsNullOrWhiteSpace(license.UpdatesUntil)&&!DateOnly.TryParseExact(license.UpdatesUntil,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))throw new InvalidDataException("Güncelleme hakkı tarihi geçersiz.");
  LicenseMachineBindingPolicy.RequireCurrentMachine(license.MachineId,MachineCode());message="Geçerli: "+license.Customer+(string.IsNullOrWhiteSpace(license.Expiration)?" (Süresiz)":" (Bitiş: "+license.Expiration+")");return true;}catch(Exception ex){license=null;message=ex.Message;return false;}
 }
 /// <summary>
 /// Throws instead of returning false. It validates the saved key with the installed copy's public
 /// key, then leaves the release-date decision to UpdateEntitlementPolicy.
 /// </summary>
 internal static void RequireSignedUpdateRights(string publishedUtc,string installedAppFolder)
 {
  var publicKeyFile=Path.Combine(installedAppFolder,"Assets","license-public.pem");
  if(!File.Exists(LicensePath)||!File.Exists(publicKeyFile))throw new InvalidDataException("Lisans veya kurulu uygulamanın doğrulama anahtarı bulunamadı.");
  if(!TryValidateUsingPublicKey(File.ReadAllText(LicensePath),publicKeyFile,out var license,out var message)||license is null)throw new InvalidDataException("Güncelleme lisansı doğrulanamadı: "+message);
  UpdateEntitlementPolicy.RequireAuthorizedRelease(license,publishedUtc);
 }
 /// <summary>
 /// Maps base64url to standard base64 and pads to a multiple of four. For example, length 6 becomes
 /// (6+3)/4*4 = 8 with two '='. A length with remainder 1 still fails in FromBase64String, and the
 /// caller turns that into a message.
 /// </summary>
 static byte[] Decode(string value){var padded=value.Replace('-', '+').Replace('_', '/');padded=padded.PadRight((padded.Length+3)/4*4, '=');return Convert.FromBase64String(padded);}    public static bool HasValidLicense(out string message)
 {
  if(!File.Exists(LicensePath)){message="Lisans henüz girilmedi.";return false;}return TryValidate(File.ReadAllText(LicensePath),out _,out message);
 }
 public static string Status()=>HasValidLicense(out var message)?message:"Aktif lisans yok: "+message;
 /// <summary>
 /// Never throws. ParseExact cannot fail on a value TryValidate accepted, and the comparison is
 /// inclusive, so rights still hold on the until date itself.
 /// </summary>
 public static string UpdateRightsStatus()
 {
  if(!File.Exists(LicensePath))return "Güncelleme hakkı: Lisans bulunamadı";
  try
  {
   if(!TryValidate(File.ReadAllText(LicensePath),out var license,out var message)||license is null)return "Güncelleme hakkı: Lisans doğrulanamadı";
   if(string.IsNullOrWhiteSpace(license.UpdatesUntil))return "Güncelleme hakkı: Eski lisans / tarih henüz tanımlanmadı";
   var until=DateOnly.ParseExact(license.UpdatesUntil,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None);
   return until>=DateOnly.FromDateTime(DateTime.Today)?$"Güncelleme hakkı: {until:yyyy-MM-dd} tarihine kadar (TEST bilgisi)":$"Güncelleme hakkı sona erdi: {until:yyyy-MM-dd} (Program lisansı etkilenmez)";
  }
  catch{return "Güncelleme hakkı: Bilgi okunamadı";}
 } 
 public static string StatusDetail()
 {
  // A missing file is reported as trial use, although the trial itself is not checked here.
  if(!File.Exists(LicensePath))return "Durum: Lisans yok / deneme kullanımı\nLisans tipi: —\nBitiş tarihi: —\n"+UpdateRightsStatus();
  if(!TryValidate(File.ReadAllText(LicensePath),out var license,out var message)||license is null)return "Durum: Geçersiz lisans\nAyrıntı: "+message;
  var type=string.IsNullOrWhiteSpace(license.Expiration)?"Süresiz":"Süreli";
  return "Durum: Aktif  |  Lisans tipi: "+type+"  |  Bitiş: "+(string.IsNullOrWhiteSpace(license.Expiration)?"Süresiz":license.Expiration)+"\nMüşteri: "+license.Customer+"  |  Lisans ID: "+license.LicenseId+"\n"+UpdateRightsStatus();
 }
 /// <summary>
 /// Validates first, so a rejected key never reaches disk. It writes the trimmed key to a temp file
 /// and then moves it over the old one, so a failed write leaves the previous license in place.
 /// </summary>
 public static void Save(string key){if(!TryValidate(key,out _,out var message))throw new InvalidOperationException(message);Directory.CreateDirectory(LicenseDir);var tmp=LicensePath+".tmp";File.WriteAllText(tmp,key.Trim(),Encoding.UTF8);File.Move(tmp,LicensePath,true);}
 /// <summary>
 /// The first call creates the record with both dates set to today.
 /// </summary>
 public static bool TrialAvailable(out int daysLeft,out string reason)
 {
  daysLeft=0;var today=DateOnly.FromDateTime(DateTime.Today);try
  {
   Directory.CreateDirectory(LicenseDir);TrialInfo trial;
   if(!File.Exists(TrialPath)){trial=new TrialInfo(today,today);File.WriteAllText(TrialPath,JsonSerializer.Serialize(trial),Encoding.UTF8);}
   else trial=JsonSerializer.Deserialize<TrialInfo>(File.ReadAllText(TrialPath))??throw new InvalidDataException("Deneme kaydı okunamadı.");
   // A date earlier than either stored date is treated as the clock being turned back, and the
   // trial is refused.
   if(today<trial.LastRun||today<trial.FirstRun){reason="Sistem tarihi geriye alınmış görünüyor. Lisans girilmesi gerekiyor.";return false;}
   // For example, with FirstRun on day N, today N+12 gives 30-12 = 18 days left, and day N+30
   // gives 0, which ends the trial. Math.Max stops the count from going negative.
   daysLeft=Math.Max(0,30-today.DayNumber+trial.FirstRun.DayNumber);if(daysLeft==0){reason="30 günlük deneme süresi sona erdi.";return false;}
   // LastRun is rewritten only when the date moves forward, which keeps the rollback check in step
   // with the latest run.
   if(today>trial.LastRun)File.WriteAllText(TrialPath,JsonSerializer.Serialize(trial with{LastRun=today}),Encoding.UTF8);
   reason="30 günlük deneme: "+daysLeft+" gün kaldı.";return true;
  }catch(Exception ex){reason="Deneme durumu okunamadı: "+ex.Message;return false;}
 }
}

internal static class LicenseUsagePolicy
{
 /// <summary>
 /// Only a date before today fails, so the expiry day itself is still valid.
 /// </summary>
 internal static void RequireValidUsage(string? signedExpiration,DateOnly today)
 {
  if(string.IsNullOrWhiteSpace(signedExpiration))return;
  if(!DateOnly.TryParseExact(signedExpiration,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var expiry))throw new InvalidDataException("Lisans bitiş tarihi geçersiz.");
  if(expiry<today)throw new InvalidDataException("Lisansın süresi dolmuş.");
 }
}

internal static class LoginAbout
{
 internal static void Show(IWin32Window? owner)
 {
  using var about=new Form{Text="RALRANOR | Program Hakkında / İletişim",StartPosition=FormStartPosition.CenterParent,Size=new System.Drawing.Size(560,420),MinimumSize=new System.Drawing.Size(500,350),BackColor=System.Drawing.Color.White,Font=new System.Drawing.Font("Segoe UI",11F)};
  // Five rows at 20% each give the title, two text lines, the link and the button equal heights.
  var table=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=5,Padding=new Padding(22)};
  for(var i=0;i<5;i++)table.RowStyles.Add(new RowStyle(SizeType.Percent,20F));
  about.Controls.Add(table);
  var title=new Label{Text="RALRANOR VERESİYE",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Font=new System.Drawing.Font("Segoe UI",22F,System.Drawing.FontStyle.Bold),ForeColor=System.Drawing.Color.FromArgb(16,47,90)};
  table.Controls.Add(title,0,0);
  table.Controls.Add(new Label{Text="Cari • Stok • Hızlı Satış | Yerel SQLite",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter},0,1);
  table.Controls.Add(new Label{Text="Cari Hesap • Hızlı Satış / POS • Stok Yönetimi",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter},0,2);
  var link=new LinkLabel{Text="İletişim / WhatsApp: 0555 000 00 00",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter};link.LinkClicked+=delegate{Open("https://wa.me/905550000000");};table.Controls.Add(link,0,3);
  var close=new Button{Text="Kapat",Dock=DockStyle.Fill};close.Click+=delegate{about.Close();};table.Controls.Add(close,0,4);
  // Modal on the owner; the using declaration disposes the form once the dialog closes.
  about.ShowDialog(owner);
 }
 /// <summary>
 /// Opens the link through the shell. A failure is shown in a dialog rather than thrown.
 /// </summary>
 static void Open(string link){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link){UseShellExecute=true});}catch(Exception ex){RalranorDialogs.Show(ex.Message,"RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}}
}
