/*
 * Holds the settings window's controls and values as fields of a nested state object and supplies
 * its event handlers, each reaching back to the owning MainForm through owner. Handlers either
 * forward to MainForm actions (password change, users and rights, customer screen, logo choice
 * through owner.Safe) or rewrite status text from the owner's current state. The tab control is
 * owner-drawn, and DrawTabHeader colours each page header from tabColors.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    sealed partial class SettingsState
    {
        public MainForm owner=null!;public Form form=null!;public TabControl tabs=null!;
        public TabPage tabCompany=null!,tabPrint=null!,tabStock=null!,tabScreen=null!,tabExcel=null!,tabLicense=null!,tabBackup=null!,tabReadiness=null!,tabUpdate=null!,tabScale=null!,tabPos=null!,tabSecurity=null!;
        public Color[]tabColors=[];
        public Label secondStatus=null!,deviceSummary=null!,logoLabel=null!,licenseStatus=null!;
        public string logoText="";
        public TextBox business=null!,heading=null!,footer=null!,businessPhone=null!,businessOwner=null!,prefix=null!;
        public ComboBox printer=null!,format=null!;
        public CheckBox skuEnabled=null!,warnSound=null!,warnSpeech=null!;
        public Dictionary<string,string>savedValues=[];

        /// <summary>
        /// Clears the owner's embedded-settings reference only while it still points to this form,
        /// so closing an older window does not unregister a newer one.
        /// </summary>
        internal void FormClosedClearEmbeddedSettings(object a, FormClosedEventArgs b){if(ReferenceEquals(owner.embeddedSettings,form))owner.embeddedSettings=null;}
        internal void ChangePasswordClicked(object a, EventArgs b)=>owner.ShowOwnPasswordChange();
        internal void UsersAndRightsClicked(object a, EventArgs b)=>owner.ShowUsersAndRights();
        /// <summary>
        /// Maps each page to a tabColors index. Several pages share a colour (stock, backup and
        /// scale all use 2), and any unlisted page uses 8, so tabColors needs at least nine
        /// entries. The selected header is filled with its colour and lettered in white; the others
        /// get a pale fill with text in their own colour.
        /// </summary>
        internal void DrawTabHeader(object a, DrawItemEventArgs e)
        {var page=tabs.TabPages[e.Index];int idx=page==tabCompany?0:page==tabPrint?1:page==tabStock?2:page==tabScreen?3:page==tabExcel?4:page==tabLicense?5:page==tabBackup?2:page==tabReadiness?6:page==tabUpdate?6:page==tabScale?2:page==tabPos?4:page==tabSecurity?7:8;var r=e.Bounds;bool on=e.Index==tabs.SelectedIndex;using var b=new SolidBrush(on?tabColors[idx]:Color.FromArgb(235,242,250));e.Graphics.FillRectangle(b,r);TextRenderer.DrawText(e.Graphics,page.Text,tabs.Font,r,on?Color.White:tabColors[idx],TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);}
        /// <summary>
        /// The label is set after the toggle, so it shows the new state: open only when the screen
        /// exists and is not disposed.
        /// </summary>
        internal void CustomerScreenClicked(object a, EventArgs b){owner.ToggleCustomerScreen();secondStatus.Text="Müşteri ekranı: "+(owner.customerScreen is not null&&!owner.customerScreen.IsDisposed?"Açık":"Kapalı");}
        /// <summary>
        /// Only the second-screen state and the printer preference vary; the scale and POS parts
        /// are fixed text.
        /// </summary>
        internal void UpdateDeviceSummary()=>deviceSummary.Text="Terazi: TEST / fiziksel bağlantı kapalı  •  POS: simülasyon / gerçek tahsilat kapalı  •  2. ekran: "+(owner.customerScreen is not null&&!owner.customerScreen.IsDisposed?"açık":"kapalı")+"  •  Yazıcı tercihi: "+owner.GetSetting("yazici","Windows varsayılan yazıcı");
        internal void RefreshDeviceSummaryClicked(object a, EventArgs b)=>UpdateDeviceSummary();
        internal void ChooseLogoClicked(object a, EventArgs b)=>owner.Safe(ChooseLogo);
    }
}
