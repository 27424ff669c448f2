/*
 * Builds a dialog for resetting the administrator password through a request code sent to support
 * and a response code returned by it. When the form appears, and on each click of the new-request
 * button, it fills a read-only box with a code from RecoveryService.NewRequest. Saving passes that
 * code, the trimmed response and the new password to RecoveryService.Reset. Exceptions from these
 * calls are shown in a dialog, and the form closes with DialogResult.OK only after a successful
 * reset.
 */
#nullable enable
using System;
using System.Drawing;
using System.Windows.Forms;
namespace RALRANOR.Veresiye;

internal sealed class RecoveryForm : Form
{
    internal RecoveryForm()
    {
        Text = "RALRANOR | Şifremi Unuttum"; StartPosition = FormStartPosition.CenterParent;
        Size = new Size(790,690); MinimumSize = new Size(710,620);
        BackColor = Color.FromArgb(239,245,252); Font = new Font("Segoe UI",11);
        // There are ten rows, one for each control from the title down to the warning label; the
        // final 100-percent row gives that label whatever height is left.
        var root = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=10,Padding=new Padding(22)};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,52)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,116)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,45)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,45)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        Controls.Add(root);
        root.Controls.Add(new Label{Text="Yönetici Şifremi Unuttum",Dock=DockStyle.Fill,Font=new Font("Segoe UI",19,FontStyle.Bold),ForeColor=Color.FromArgb(16,47,90),TextAlign=ContentAlignment.MiddleCenter},0,0);
        root.Controls.Add(new Label{Text="İstek kodunu yetkili RALRANOR destek görevlisine iletin. Yanıt kodu sadece bu istek için geçerlidir (24 saat).",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,AutoEllipsis=true},0,1);
        // The box is read-only and multi-line in a 116-pixel row, so the long code wraps and can
        // be selected but not edited.
        var request=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical}; root.Controls.Add(request,0,2);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight};
        var newRequest=new Button{Text="Yeni Kurtarma İsteği Oluştur",AutoSize=true,Height=36}; var copy=new Button{Text="İstek Kodunu Kopyala",AutoSize=true,Height=36};
        actions.Controls.Add(newRequest); actions.Controls.Add(copy); root.Controls.Add(actions,0,3);
        root.Controls.Add(new Label{Text="RALRANOR destekten aldığınız yanıt kodu",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,4);
        var response=new TextBox{Dock=DockStyle.Fill}; root.Controls.Add(response,0,5);
        var pw=new TextBox{Dock=DockStyle.Fill,PlaceholderText="Yeni yönetici şifresi",UseSystemPasswordChar=true}; root.Controls.Add(pw,0,6);
        var repeat=new TextBox{Dock=DockStyle.Fill,PlaceholderText="Yeni şifre tekrar",UseSystemPasswordChar=true}; root.Controls.Add(repeat,0,7);
        var save=new Button{Text="YENİ ŞİFREYİ KAYDET",Dock=DockStyle.Fill,BackColor=Color.FromArgb(255,111,0),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",12,FontStyle.Bold)}; root.Controls.Add(save,0,8);
        root.Controls.Add(new Label{Text="Güvenlik: Tek karakterlik şifre çok kolay tahmin edilir. Kurtarma kodunu yalnızca hesabın sahibi doğrulandıktan sonra kullanın.",Dock=DockStyle.Fill,ForeColor=Color.Firebrick},0,9);
        // A new request replaces the stored one, so a response issued for an earlier code is no
        // longer accepted.
        newRequest.Click+=(_,_)=>{try{request.Text=RecoveryService.NewRequest();}catch(Exception ex){RalranorDialogs.Show(ex.Message,"RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}};
        // Copies only when a code is present, for example not after NewRequest has failed and left
        // the box empty.
        copy.Click+=(_,_)=>{if(!string.IsNullOrWhiteSpace(request.Text))Clipboard.SetText(request.Text);};
        // A password mismatch is thrown and reported like a service error. A password under 8
        // characters needs a Yes to the warning, and Yes is the default button. An empty password
        // passes this prompt, but Reset then rejects it. The request text is not trimmed because
        // the signature is checked over its exact characters.
        save.Click+=(_,_)=>{try{if(pw.Text!=repeat.Text)throw new InvalidOperationException("Şifreler eşleşmiyor.");if(pw.Text.Length<8&&RalranorDialogs.Show("Bu şifre çok zayıf. Yine de kaydetmek istiyor musunuz?","RALRANOR",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1)!=DialogResult.Yes)return;RecoveryService.Reset(request.Text,response.Text.Trim(),pw.Text);RalranorDialogs.Show("Yönetici şifresi yenilendi. Yeni şifreyle giriş yapabilirsiniz.","RALRANOR",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);DialogResult=DialogResult.OK;Close();}catch(Exception ex){RalranorDialogs.Show(ex.Message,"Kurtarma Hatası",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);}};
        // Creates the first request as soon as the form is displayed, so no click is needed before
        // copying.
        Shown+=(_,_)=>{try{request.Text=RecoveryService.NewRequest();}catch(Exception ex){RalranorDialogs.Show(ex.Message,"RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}};
    }
}
