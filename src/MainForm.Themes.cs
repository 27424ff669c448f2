/*
 * Themes the main window and builds the settings pages for theme colours, customer-display colours
 * and a passive payment-terminal profile. Each palette is picked by the name stored under a
 * setting key, and the first palette is used when that name is missing. ApplyPastelPalette
 * recolours the whole control tree in one breadth-first pass. Custom customer-display colours are
 * stored as "#RRGGBB" text, read back by GetCustomerDisplayCustomColor, and pushed to an open
 * customer screen by closing it and calling ToggleCustomerScreen. The POS page builds its rows
 * through one local Add helper, and the simulator and connection-preparation builders append their
 * rows through that same helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{

    /// <summary>
    /// Only root is normalised with GetFullPath, so the caller must pass path already in full form.
    /// The comparison ignores case. Example: root "C:\Data\" becomes "C:\Data", so "C:\Data" and
    /// "C:\Data\x.db" match.
    /// </summary>
    private static bool IsInsideDirectory(string path, string root)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is appended before StartsWith so that a sibling such as "C:\DataOld\x.db"
        // does not count as inside "C:\Data".
        return path.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only when both files have the same length and the same SHA-256 digest. Files of
    /// different lengths return false without being hashed. A missing or locked file throws from
    /// OpenRead.
    /// </summary>
    private static bool SameSha256(string first, string second)
    {
        using var firstStream = File.OpenRead(first);
        using var secondStream = File.OpenRead(second);
        if (firstStream.Length != secondStream.Length) return false;
        var firstHash = System.Security.Cryptography.SHA256.HashData(firstStream);
        var secondHash = System.Security.Cryptography.SHA256.HashData(secondStream);
        // FixedTimeEquals compares the two 32-byte digests in a time that does not depend on where
        // they first differ.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(firstHash, secondHash);
    }

    /// <summary>
    /// Each entry holds a display name, a top colour, a bottom colour and a button colour. Name is
    /// the value stored under "ralranor_acik_tema", and index 0 is the fallback. Of these colours,
    /// ApplyPastelPalette reads only Btn.
    /// </summary>
    private static readonly (string Name, Color Top, Color Bottom, Color Btn)[] PastelPalettes =
    [
        ("RALRANOR Açık Mavi", Color.FromArgb(244,250,255), Color.FromArgb(226,240,255), Color.FromArgb(195,231,250)),
        ("RALRANOR Nane Yeşili", Color.FromArgb(243,255,249), Color.FromArgb(230,250,239), Color.FromArgb(205,244,222)),
        ("RALRANOR Pastel Pembe", Color.FromArgb(255,246,250), Color.FromArgb(252,230,241), Color.FromArgb(248,198,215)),
        ("RALRANOR Pastel Mor", Color.FromArgb(250,247,255), Color.FromArgb(237,231,253), Color.FromArgb(225,213,249)),
        ("RALRANOR Pastel Bordo", Color.FromArgb(255,246,250), Color.FromArgb(250,230,240), Color.FromArgb(236,189,214))
    ];

    /// <summary>
    /// Each entry holds a name, a background, an amount, a caption and a change colour.
    /// GetCustomerPalette falls back to index 0. The settings tab projects away Change before
    /// passing the list to AddPreview.
    /// </summary>
    private static readonly (string Name, Color Background, Color Amount, Color Caption, Color Change)[] CustomerPalettes =
    [
        ("RALRANOR Lacivert", Color.FromArgb(13,27,42), Color.White, Color.FromArgb(150,198,255), Color.White),
        ("RALRANOR Koyu Yeşil", Color.FromArgb(10,38,22), Color.White, Color.FromArgb(155,218,176), Color.White),
        ("RALRANOR Koyu Kahve", Color.FromArgb(39,24,18), Color.FromArgb(255,239,225), Color.FromArgb(231,174,127), Color.FromArgb(255,239,225)),
        ("RALRANOR Koyu Mavi", Color.FromArgb(8,28,62), Color.White, Color.FromArgb(140,190,255), Color.White),
        ("RALRANOR Pastel Pembe", Color.FromArgb(255,236,246), Color.FromArgb(124,25,67), Color.FromArgb(190,74,132), Color.FromArgb(124,25,67))
    ];

    private void ApplyPastelPalette()
    {
        var chosen = GetSetting("ralranor_acik_tema", "RALRANOR Açık Mavi");
        // FindIndex returns -1 for an unknown or renamed setting value, and the pattern then picks
        // index 0 ("RALRANOR Açık Mavi") instead of indexing out of range.
        var palette = PastelPalettes[Array.FindIndex(PastelPalettes, x => x.Name == chosen) is var i && i >= 0 ? i : 0];
        var baseBackground = Color.FromArgb(237,244,252);
        var baseSecondary = Color.FromArgb(230,241,255);
        var baseInk = Color.FromArgb(20,49,83);
        // Layout is suspended for the whole walk, and the finally block resumes it even if
        // recolouring a control throws.
        SuspendLayout();
        try
        {
            // The walk starts at the form itself and enqueues each control's children after the
            // control is handled, so every control in the tree is visited once per call.
            var queue = new Queue<Control>();
            queue.Enqueue(this);
            while (queue.Count > 0)
            {
                var control = queue.Dequeue();
                switch (control)
                {
                    case TabPage:
                        control.BackColor = baseBackground;
                        break;
                    // The switch takes the first matching case, and Panel also matches its
                    // subclasses, including BasePanel, FlowLayoutPanel and TableLayoutPanel. All
                    // of these get the base background here rather than reaching the default case.
                    case Panel:
                        control.BackColor = baseBackground;
                        break;
                    case TabControl:
                        control.BackColor = baseBackground;
                        break;
                    // Only the grid's empty-area background and its grid-line colour change. Its
                    // ForeColor is also left alone by the check further down.
                    case DataGridView grid:
                        grid.BackgroundColor = baseBackground;
                        grid.GridColor = Color.FromArgb(219,232,244);
                        break;
                    // Buttons whose text contains "Sil", "Yedek" or "Geri Al" (case-sensitive)
                    // keep their own colours. This case must stay above the plain Button case, or
                    // the button colour would overwrite them.
                    case Button button when button.Text.Contains("Sil") ||
                                           button.Text.Contains("Yedek") ||
                                           button.Text.Contains("Geri Al"):
                        break;
                    case Button button:
                        button.BackColor = palette.Btn;
                        button.ForeColor = baseInk;
                        button.UseVisualStyleBackColor = false;
                        break;
                    // The other controls get the secondary background only if they still have the
                    // system default colour, are light (GetBrightness of at least 0.60), or carry
                    // the preview tag. A dark custom background keeps its colour. For example,
                    // (13,27,42) has a brightness of (42+13)/2/255 ≈ 0.11.
                    default:
                        if (control.BackColor == SystemColors.Control ||
                            control.BackColor.GetBrightness() >= 0.60f ||
                            control.Tag as string == "RALRANOR_THEME_PREVIEW")
                        {
                            control.BackColor = baseSecondary;
                        }
                        break;
                }

                // Grids, all buttons and BasePanel subclasses keep their text colour. The children
                // of a BasePanel are still visited and recoloured.
                if (control is not DataGridView && control is not Button && control is not BasePanel)
                {
                    control.ForeColor = baseInk;
                }

                foreach (Control child in control.Controls) queue.Enqueue(child);
            }
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }
        // Every child is invalidated so that controls whose colours changed are repainted at once.
        Invalidate(invalidateChildren: true);
    }

    /// <summary>
    /// An unknown stored name falls back to the first customer palette, "RALRANOR Lacivert".
    /// </summary>
    private (string Name,Color Background,Color Amount,Color Caption,Color Change) GetCustomerPalette()
    {
        var selected=GetSetting("ralranor_musteri_ekrani_tema","RALRANOR Lacivert");
        var i=Array.FindIndex(CustomerPalettes,x=>x.Name==selected);
        return CustomerPalettes[i>=0?i:0];
    }

    private void ApplyCustomerPaletteToOpenScreen()
    {
        // Nothing happens when no customer screen exists or it has already been disposed.
        // Otherwise the screen is closed and ToggleCustomerScreen is called, instead of
        // recolouring it in place.
        if(customerScreen!=null&&!customerScreen.IsDisposed)
        {
            customerScreen.Close();
            ToggleCustomerScreen();
        }
    }

    private void SaveThemeSelection(string key,string value)
    {
        // The permission check runs before any write, so a user without THEME_SETTINGS changes
        // nothing and gets UnauthorizedAccessException.
        if(!AuthService.Can("THEME_SETTINGS"))throw new UnauthorizedAccessException("Tema değiştirme yetkisi gerekli.");
        // The upsert on anahtar inserts a new key or overwrites the stored value, so saving the
        // same key twice leaves one row.
        Db.Execute("INSERT INTO ayarlar(anahtar,deger) VALUES(@k,@v) ON CONFLICT(anahtar) DO UPDATE SET deger=excluded.deger",("@k",key),("@v",value));
        AuthService.TryRecordOperation("TEMA_DEGISIKLIGI",key+": "+value);
        // The device-log write is allowed to fail silently. The setting is already stored by then
        // and stays stored.
        try { DeviceActivityLog.Record("SISTEM","TEMA","RALRANOR",default,"",default,default,key+": "+value); } catch { } 
    }

    private Color GetCustomerDisplayCustomColor(string key,Color fallback)
    {
        var value=GetSetting(key,"");
        // Accepts only '#' followed by six hex digits. Example: "#1E3D63" parses to 0x1E3D63 and
        // gives R 30, G 61, B 99. Any other length, a missing '#' or non-hex text returns
        // fallback. Six hex digits cannot overflow int.
        return value.Length==7&&value[0]=='#'&&int.TryParse(value[1..],System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out var argb)
            ? Color.FromArgb((argb>>16)&255,(argb>>8)&255,argb&255)
            : fallback;
    }

    private void BuildCustomerDisplayColorSettings(TabPage page)
    {
        page.BackColor=Color.White;
        var active=GetCustomerPalette();
        // Each field holds a button label, the setting key its colour is saved under, and the
        // default taken from the active palette when no custom colour is stored.
        var fields=new[]
        {
            ("Arka plan","ralranor_2ekran_arkaplan",active.Background),
            ("Fiyat","ralranor_2ekran_fiyat",active.Caption),
            ("Genel Toplam başlığı","ralranor_2ekran_baslik",active.Caption)
        };
        // chosen lines up index for index with fields. The colour dialogs edit this array, and
        // nothing is written until Save is clicked.
        var chosen=fields.Select(x=>GetCustomerDisplayCustomColor(x.Item2,x.Item3)).ToArray();
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(15),ColumnCount=1,RowCount=3,BackColor=Color.White};
        // The three rows are a 44 px header, the scrolling colour list that takes the remaining
        // height, and a 58 px save row.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,44));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
        layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="2. EKRAN  •  ÖZEL RENKLER (ana ekran temasını değiştirmez)",TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.FromArgb(30,61,99),Font=new Font(UiFonts.Family,11,FontStyle.Bold)},0,0);
        var colors=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White};
        layout.Controls.Add(colors,0,1);
        var preview=new Panel{Width=550,Height=130,Padding=new Padding(5)};
        var caption=new Label{Dock=DockStyle.Top,Height=39,Text="GENEL TOPLAM",TextAlign=ContentAlignment.MiddleCenter,Font=new Font(UiFonts.Family,13,FontStyle.Bold)};
        var price=new Label{Dock=DockStyle.Fill,Text="₺ 12.450,00",TextAlign=ContentAlignment.MiddleCenter,Font=new Font(UiFonts.Family,30,FontStyle.Bold)};
        // The Fill label is added before the Top label so that the caption claims its top strip
        // first and the price takes the space that remains.
        preview.Controls.Add(price);preview.Controls.Add(caption);
        // Slot 0 paints the preview background, slot 1 the price text and slot 2 the caption. Each
        // picker click calls this function again.
        void Paint()
        {
            preview.BackColor=chosen[0];caption.ForeColor=chosen[2];price.ForeColor=chosen[1];
        }
        Paint();
        colors.Controls.Add(preview);
        for(var i=0;i<fields.Length;i++)
        {
            // The index is copied per iteration because the for-loop variable is shared. Without
            // the copy, every handler would see fields.Length and index past the array.
            var index=i;
            var button=new Button{Width=350,Height=40,Margin=new Padding(3,8,3,2),Text=fields[i].Item1+" rengini seç…",BackColor=Color.FromArgb(232,241,251),ForeColor=Color.FromArgb(25,58,91),FlatStyle=FlatStyle.Flat};
            // The dialog opens on the current colour, and Cancel leaves both chosen and the
            // preview unchanged.
            button.Click+=(_,_)=>{using var dlg=new ColorDialog{AllowFullOpen=true,FullOpen=true,Color=chosen[index]};
                if(dlg.ShowDialog(FindForm())==DialogResult.OK){chosen[index]=dlg.Color;Paint();}};
            colors.Controls.Add(button);
        }
        var save=new Button{Dock=DockStyle.Left,Width=290,Height=42,Text="✓ 2. Ekran Özel Renklerini Kaydet",BackColor=Color.FromArgb(41,103,190),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        save.FlatAppearance.BorderSize=0;
        save.Click+=(_,_)=>
        {
            // Each colour is written as "#" plus six uppercase hex digits from R, G and B, and
            // alpha is dropped. Example: R 30, G 61, B 99 gives 0x1E3D63 and the text "#1E3D63",
            // which GetCustomerDisplayCustomColor reads back.
            for(var i=0;i<fields.Length;i++)Db.Execute("INSERT INTO ayarlar(anahtar,deger) VALUES(@k,@v) ON CONFLICT(anahtar) DO UPDATE SET deger=excluded.deger",("@k",fields[i].Item2),("@v","#"+((chosen[i].R<<16)|(chosen[i].G<<8)|chosen[i].B).ToString("X6",System.Globalization.CultureInfo.InvariantCulture)));
            AuthService.TryRecordOperation("TEMA_DEGISIKLIGI","2. Ekran özel renkleri");
            // Applied right after saving, so an open customer screen shows the new colours without
            // a restart.
            ApplyCustomerPaletteToOpenScreen();
            RalranorDialogs.Info(FindForm(),"2. Ekran özel renkleri kaydedildi. Ana ekran teması değişmedi.","Renkler");
        };
        layout.Controls.Add(save,0,2);
        page.Controls.Add(layout);
    }


    private void BuildPastelSettingsTab(TabPage page)
    {
        page.AutoScroll=false;
        page.BackColor=Color.White;
        page.Tag="RALRANOR_THEME_PREVIEW";
        // Three inner tabs hold the main-window palettes, the customer-screen palettes and the
        // custom customer-screen colours.
        var innerTabs=new TabControl{Dock=DockStyle.Fill};
        var mainTab=new TabPage("Ana Ekran Tema Renkleri"){BackColor=Color.White};
        var customerTab=new TabPage("2. Ekran Tema Renkleri"){BackColor=Color.White};
        innerTabs.TabPages.Add(mainTab);innerTabs.TabPages.Add(customerTab);
        var colorTab=new TabPage("2. Ekran Özel Renkler"){BackColor=Color.White};
        innerTabs.TabPages.Add(colorTab);page.Controls.Add(innerTabs);
        BuildCustomerDisplayColorSettings(colorTab);
        AddPreview(mainTab,"ANA EKRAN  •  Sadece okunabilir açık renkler","ralranor_acik_tema",GetSetting("ralranor_acik_tema","RALRANOR Açık Mavi"),PastelPalettes,true);
        // The tuples are cut to four items, dropping Change, to match what AddPreview receives for
        // the main palettes.
        var customer=CustomerPalettes.Select(x=>(x.Name,x.Background,x.Amount,x.Caption)).ToArray();
        AddPreview(customerTab,"MÜŞTERİ EKRANI  •  Koyu ve pastel renkler","ralranor_musteri_ekrani_tema",GetSetting("ralranor_musteri_ekrani_tema","RALRANOR Lacivert"),customer,false);
    }

    private void BuildPosSettingsTab(TabPage page)
    {
        page.AutoScroll=true;
        // Two columns: a 210 px label column and a value column that takes the remaining width.
        // The layout grows with its rows, and the page scrolls.
        var layout=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,Padding=new Padding(18),BackColor=Color.White};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,210));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        page.Controls.Add(layout);
        // Each call places the label in column 0 and the control in column 1 at the current
        // RowCount, then increments RowCount, so successive calls stack rows. The simulator and
        // preparation builders get this same helper, so their rows follow these.
        void Add(string label,Control control,int height=46)
        {
            layout.Controls.Add(new Label{Text=label,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.FromArgb(36,62,91)},0,layout.RowCount);
            control.Dock=DockStyle.Fill;control.Height=height;layout.Controls.Add(control,1,layout.RowCount++);
        }
        Add("Aşama 4",new Label{Text="POS CİHAZI ENTEGRASYONU • PASİF PROFİL + TEST SİMÜLATÖRÜ",ForeColor=Color.FromArgb(25,96,158),Font=new Font(UiFonts.Family,13,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},54);
        Add("Güvenlik",new Label{Text="Gerçek ödeme kapalıdır. POS profili kaydetmek bağlantı veya tahsilat başlatmaz.",ForeColor=Color.FromArgb(157,62,46),TextAlign=ContentAlignment.MiddleLeft},62);
        // Uses the first stored payment-terminal profile. When there is none, existing is null and
        // each field below falls back to its default.
        var existing=RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.ReadSafe().Profiles.FirstOrDefault(x=>x.Kind==RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal);
        var vendor=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};vendor.Items.AddRange(["Ingenico","PAX","Verifone","Hugin","Diğer / Özel protokol"]);
        // A stored vendor that is not in the list shows as "Diğer / Özel protokol".
        vendor.SelectedItem=existing!=null&&vendor.Items.Contains(existing.Vendor)?existing.Vendor:"Diğer / Özel protokol";
        var model=new TextBox{MaxLength=100,Text=existing?.Model??""};
        var method=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};method.Items.AddRange(["COM / USB seri","Ethernet / TCP","SDK / Yetkili entegrasyon (beklemede)"]);
        // Tcp maps to index 1 and Sdk to index 2. Any other connection, or no profile at all,
        // selects index 0, the serial method.
        method.SelectedIndex=existing?.Connection==RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.Tcp?1:existing?.Connection==RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.Sdk?2:0;
        var serial=new TextBox{MaxLength=64,Text=string.IsNullOrWhiteSpace(existing?.SerialPort)?"COM3":existing!.SerialPort};
        var baud=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};baud.Items.AddRange(["2400","4800","9600","19200","38400","57600","115200"]);
        // If the stored rate is not among the items, SelectedIndex stays -1 and 9600 is selected
        // instead.
        baud.SelectedItem=(existing?.BaudRate??9600).ToString();if(baud.SelectedIndex<0)baud.SelectedItem="9600";
        var host=new TextBox{MaxLength=255,Text=existing?.Host??""};
        // Clamp keeps an out-of-range stored port from making NumericUpDown throw when Value is
        // assigned.
        var port=new NumericUpDown{Minimum=0,Maximum=65535,Value=Math.Clamp(existing?.TcpPort??0,0,65535)};
        Add("POS markası",vendor);Add("Model kodu",model);Add("Entegrasyon yöntemi",method);Add("COM portu",serial);Add("Baud hızı",baud);Add("IP / Sunucu",host);Add("TCP portu",port);
        // Serial and baud are enabled only for index 0, and host and port only for index 1. The
        // SDK choice disables all four. The same logic runs once at once so the initial selection
        // is reflected.
        method.SelectedIndexChanged+=(_,_)=>{bool tcp=method.SelectedIndex==1;serial.Enabled=baud.Enabled=method.SelectedIndex==0;host.Enabled=port.Enabled=tcp;};
        ((Action)(()=>{bool tcp=method.SelectedIndex==1;serial.Enabled=baud.Enabled=method.SelectedIndex==0;host.Enabled=port.Enabled=tcp;}))();
        var state=new Label{Text="Profil hazırlanabilir. Gerçek cihaz bağlantısı yok; ödeme ve satış değişmez.",ForeColor=Color.FromArgb(32,98,139),TextAlign=ContentAlignment.MiddleLeft};
        var save=new Button{Text="POS Profilini Pasif Kaydet",BackColor=Color.FromArgb(25,110,165),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        save.Click+=(_,_)=>
        {
            try
            {
                // An admin check failure, like any other exception in this handler, is shown in
                // the warning dialog and nothing is saved.
                AuthService.RequireAdmin();
                var locked=RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.ReadSafe().Profiles.FirstOrDefault(x=>x.Kind==RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal&&x.RealPaymentEnabled);
                // If any stored payment-terminal profile has RealPaymentEnabled set, saving is
                // refused so that the profile is not replaced.
                if(locked!=null)throw new InvalidOperationException("Bu POS profili daha önce gerçek ödeme alanı kolu özgün profili; otomatik ezilmedi. Kilitli profil için yeni profil oluşturulamaz; yetkili cihaz yapılandırılmalıdır.");
                // Host and port are kept only for TCP and are otherwise "" and 0. Baud is 0 for
                // TCP and is otherwise parsed from the selected item. The serial text is passed
                // for every method, and the last argument is always false.
                RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.Save(new(RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal,(string)vendor.SelectedItem!,model.Text,method.SelectedIndex==1?RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.Tcp:method.SelectedIndex==2?RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.Sdk:RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.Serial,serial.Text,method.SelectedIndex==1?0:int.Parse((string)baud.SelectedItem!),method.SelectedIndex==1?host.Text:"",method.SelectedIndex==1?(int)port.Value:0,"payment_terminal_v1",false));
                state.Text="POS profili pasif olarak kaydedildi. Gerçek bağlantı veya para hareketi bulunmuyor.";
            }
            catch(Exception ex){RalranorDialogs.Show(Form.ActiveForm,ex.Message,"POS profili",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        };
        Add("",save,54);
        var check=new Button{Text="Bağlantı Durumunu Kontrol Et (Çevrimdışı)",BackColor=Color.FromArgb(36,135,107),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        check.Click+=(_,_)=>
        {
            try
            {
                AuthService.RequireAdmin();
                // Only reads the stored profile and formats a status text. A missing profile gives
                // the "POS profili yok" message.
                var profile=RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.ReadSafe().Profiles.FirstOrDefault(x=>x.Kind==RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal);
                state.Text=profile==null?"POS profili yok. Profil kaydedin; hiçbir bağlantı açılmadı.":$"{profile.DisplayName} • {profile.Connection} • Durum: Çevrimdışı/RİSK OBSERVER • Ödeme alanı kapalı";
            }
            catch(Exception ex){RalranorDialogs.Show(Form.ActiveForm,ex.Message,"POS",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        };
        Add("",check,54);Add("Durum",state,72);
        // Both builders append their rows to the same layout through Add, after the Durum row.
        BuildPaymentSimulator(layout,Add);
        BuildPosConnectionPreparation(layout,Add);
        OrganizeDeviceSettings(page,layout,true);
    }

    private static void BuildPaymentSimulator(TableLayoutPanel layout,Action<string,Control,int> addLine)
    {
        // One simulator instance is captured by the click handlers below. Reset replaces it.
        var simulator=new RALRANOR.Veresiye.DeviceIntegrations.PaymentSimulation();
        addLine("Aşama 5",new Label{Text="POS ÖDEME SİMÜLATÖRÜ • GERÇEK PARA ÇEKİLMEZ",ForeColor=Color.FromArgb(25,96,158),Font=new Font(UiFonts.Family,12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},56);
        addLine("Uyarı",new Label{Text="TEST amaçlıdır. Satış, stok, kasa, banka ve mali belge kayıtlarını değiştirmez.",ForeColor=Color.FromArgb(157,62,46),TextAlign=ContentAlignment.MiddleLeft},54);
        // The default ID is "TEST-" followed by the first 12 hex characters of a new GUID in
        // uppercase.
        var transactionId=new TextBox{Text="TEST-"+Guid.NewGuid().ToString("N")[..12].ToUpperInvariant(),MaxLength=100};
        // The amount ranges from 0.01 to 999,999,999.99 with two decimals and starts at 125.50.
        var amount=new NumericUpDown{DecimalPlaces=2,Minimum=0.01M,Maximum=999999999.99M,Value=125.50M,ThousandsSeparator=true,Increment=1};NumericEntryUx.SelectOnEnter(amount);
        var scenario=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};scenario.Items.AddRange(["Başarılı ödeme (sanal)","Reddedilen ödeme (sanal)","İptal edilen ödeme (sanal)","Bağlantı koptu / sonuç belirsiz"]);scenario.SelectedIndex=0;
        var resultLabel=new Label{Text="Hazır • Çevrimdışı simülatör; hiçbir gerçek tahsilat gerçekleşmez.",ForeColor=Color.FromArgb(32,98,139),TextAlign=ContentAlignment.MiddleLeft};
        var simulate=new Button{Text="SANAL ÖDEMEYİ TEST ET",BackColor=Color.FromArgb(25,110,165),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        var query=new Button{Text="İŞLEM SONUCUNU SORGULA",BackColor=Color.FromArgb(65,101,140),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        var reset=new Button{Text="YENİ TEST İŞLEMİ",BackColor=Color.FromArgb(34,128,105),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        addLine("Test işlem kimliği",transactionId,54);
        addLine("Sanal tutar (TL)",amount,54);
        addLine("Test senaryosu",scenario,54);
        simulate.Click+=(_,_)=>
        {
            // Scenario index 1 maps to Declined, 2 to Cancelled and 3 to ConnectionLost. Any other
            // index maps to Approved. The ID is trimmed before use.
            var result=simulator.Start(transactionId.Text.Trim(),amount.Value,scenario.SelectedIndex switch{1=>RALRANOR.Veresiye.DeviceIntegrations.PaymentSimulationScenario.Declined,2=>RALRANOR.Veresiye.DeviceIntegrations.PaymentSimulationScenario.Cancelled,3=>RALRANOR.Veresiye.DeviceIntegrations.PaymentSimulationScenario.ConnectionLost,_=>RALRANOR.Veresiye.DeviceIntegrations.PaymentSimulationScenario.Approved});
            resultLabel.Text=$"{result.Outcome}: {result.Message}\nReferans: {result.TransactionId}";
            // Query is enabled only when the outcome is Unknown. Other outcomes leave the button's
            // state as it was.
            if(result.Outcome==RALRANOR.Veresiye.DeviceIntegrations.PaymentSimulationOutcome.Unknown)query.Enabled=true;
        };
        query.Click+=(_,_)=>
        {
            var result=simulator.Query(transactionId.Text.Trim());
            // A null result, meaning an ID this simulator has not seen, shows the not-found
            // message.
            resultLabel.Text=result==null?"Bu test işlem kimliği için sonuç bulunamadı.":$"SONUÇ: {result.Outcome}\n{result.Message}\nÇekilen gerçek tutar: {result.AmountCollected:N2} TL";
            // A result with any outcome other than Unknown disables further queries until Reset.
            if(result is{Outcome:not RALRANOR.Veresiye.DeviceIntegrations.PaymentSimulationOutcome.Unknown})query.Enabled=false;
        };
        reset.Click+=(_,_)=>
        {
            // The handlers capture the variable rather than the instance, so after this assignment
            // simulate and query use the fresh simulator, and earlier IDs are no longer found.
            simulator=new();transactionId.Text="TEST-"+Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            amount.Value=125.50M;scenario.SelectedIndex=0;query.Enabled=true;
            resultLabel.Text="Yeni test hazır.";
        };
        // Rows appear in this order: the three buttons, then the result label with its 96 px
        // height for the multi-line text.
        addLine("Simülasyon",simulate,54);addLine("Sanal sorgu",query,54);addLine("Yeni deneme",reset,54);
        addLine("Simülasyon sonucu",resultLabel,96);
        addLine("Aşama 6",new Label{Text="Gerçek ödeme kapalıdır. Resmî cihaz SDK/protokolü, yetki ve doğrulanmış fiziksel test olmadan açılamaz.",TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.FromArgb(52,78,106)},76);
    }

    private static void BuildPosConnectionPreparation(TableLayoutPanel layout,Action<string,Control,int> addLine)
    {
        // One preparation instance is captured by the inspect handler.
        var preparation=new RALRANOR.Veresiye.DeviceIntegrations.PosConnectionPreparation();
        addLine("Aşama 6.2",new Label{Text="GMP-3 / POS BAĞLANTI HAZIRLIĞI • YALNIZCA ÇEVRİMDIŞI",ForeColor=Color.FromArgb(25,96,158),Font=new Font(UiFonts.Family,12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},54);
        addLine("Güvenlik sınırı",new Label{Text="Bu ekran GMP-3 mesajı üretmez, cihaza bağlanmaz veya gerçek tahsilatı başlatmaz. Üretici SDK/yetkisi gerekir.",ForeColor=Color.FromArgb(157,62,46),TextAlign=ContentAlignment.MiddleLeft},70);
        var preparationState=new Label{Text="Durum: KAPALI • Gerçek ödeme ve otomatik işlem tekrarı yasak.",ForeColor=Color.FromArgb(36,62,91),TextAlign=ContentAlignment.MiddleLeft};
        var inspect=new Button{Text="POS HAZIRLIK DURUMUNU KONTROL ET (ÇEVRİMDIŞI)",BackColor=Color.FromArgb(65,101,140),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        inspect.Click+=(_,_)=>
        {
            try
            {
                AuthService.RequireAdmin();
                // The profile may be null when none is stored, and it is passed to DescribeProfile
                // in that case too.
                var profile=RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.ReadSafe().Profiles.FirstOrDefault(x=>x.Kind==RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal);
                preparationState.Text=preparation.DescribeProfile(profile)+"\nSürücü: yetkilendirilmedi • Ödeme: kapalı • Gerçek terminal sorgusu: yok.";
            }
            catch(Exception ex){RalranorDialogs.Show(layout.FindForm(),ex.Message,"POS hazırlığı",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);}
        };
        addLine("Çevrimdışı inceleme",inspect,58);
        addLine("Bağlantı durumu",preparationState,82);
        addLine("Sonraki gereksinim",new Label{Text="Resmî SDK/protokol erişimi + cihaz eşleştirme + yetkili test + hata/iptal/sonuç sorgusu doğrulaması olmadan canlı bağlantı açılmaz.",ForeColor=Color.FromArgb(52,78,106),TextAlign=ContentAlignment.MiddleLeft},84);
    }
}
