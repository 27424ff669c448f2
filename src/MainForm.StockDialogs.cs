/*
 * Backs two stock dialogs and a set of taken PLU numbers. StockMovementCenterState lists inventory
 * filtered by the search box and opens owner.StockMovement for the selected product, then reloads
 * the list so changes show. CategoryManagerState lists categories with product counts and edits
 * them through its command buttons. Every edit writes to the database, then calls LoadCategories
 * to rebuild the grid and reselect a category by name.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// IsFree is true for any number not in occupied.
    /// </summary>
    sealed class PluOccupancy{public HashSet<int> occupied=[];internal bool IsFree(int n)=>!occupied.Contains(n);}

    sealed class StockMovementCenterState
    {
        public DataGridView grid;public TextBox search;public Form dlg;public MainForm owner;
        internal void LoadStockProducts()=>grid.DataSource=InventoryDisplay(InventoryRows(search.Text,false));
        /// <summary>
        /// When no row is selected, the user is told and nothing else runs.
        /// </summary>
        internal void OpenSelectedStockMovement(){if(GridId(grid) is not int id){RalranorDialogs.Show(dlg,"Önce işlem yapılacak ürünü seçin.","RALRANOR Veresiye",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}owner.StockMovement(id);LoadStockProducts();}
        internal void CloseDialog(object a, EventArgs b)=>dlg.Close();
        internal void OnStockMovementClick(object a, EventArgs b)
        {
            OpenSelectedStockMovement();
        }
        internal void OnSearchChanged(object a, EventArgs b)=>LoadStockProducts();
        /// <summary>
        /// RowIndex is -1 for the header row, so double-clicking a column header opens nothing.
        /// </summary>
        internal void OnGridCellDoubleClick(object a, DataGridViewCellEventArgs e){if(e.RowIndex>=0)OpenSelectedStockMovement();}
    }

    sealed class CategoryManagerState
    {
        public DataGridView grid=null!;public Form dlg=null!;public MainForm owner=null!;public TableLayoutPanel commands=null!;
        /// <summary>
        /// Returns null when the grid has no current row or its name cell is empty.
        /// </summary>
        internal string SelectedCategory()=>grid.CurrentRow?.Cells["ad"].Value?.ToString();
        internal void LoadCategories(string selected=null)
        {
            // The previous selection is read before Rows.Clear removes the current row. Names are
            // later matched by ordinal comparison, so the case must match exactly.
            selected ??= SelectedCategory();
            grid.Rows.Clear();
            // The LEFT JOIN keeps categories with no products, which show an adet of 0.
            var t=Db.Query(@"SELECT k.ad, COUNT(u.id) AS adet
                FROM stok_kategorileri k LEFT JOIN urunler u ON u.kategori = k.ad
                GROUP BY k.ad ORDER BY k.ad COLLATE NOCASE");
            int selectedIndex=-1;
            foreach(DataRow r in t.Rows)
            {
                int i=grid.Rows.Add(r["ad"].ToString(),r["adet"].ToString());
                if(string.Equals(selected,r["ad"].ToString(),StringComparison.Ordinal))selectedIndex=i;
            }
            if(selectedIndex>=0){grid.ClearSelection();grid.Rows[selectedIndex].Selected=true;grid.CurrentCell=grid.Rows[selectedIndex].Cells[0];}
        }
        internal string? AskCategoryName(string title,string initial="")
        {using var f=Modal(title,475,220);
            var text=new TextBox{Text=initial,Dock=DockStyle.Top,Font=new(UiFonts.Family,13,FontStyle.Bold)};
            var save=Action("Kaydet",Blue,delegate{f.DialogResult=DialogResult.OK;f.Close();},120);save.Dock=DockStyle.Right;f.AcceptButton=save;
            var body=new Panel{Dock=DockStyle.Fill,Padding=new(22)};body.Controls.Add(text);body.Controls.Add(save);f.Controls.Add(body);
            // Returns null on cancel. The trimmed name must be 1 to 60 characters, otherwise this
            // throws, and commands added by AddCommandButton pass the exception to owner.Safe.
            if(f.ShowDialog(dlg)!=DialogResult.OK)return null;var name=text.Text.Trim();if(name.Length==0||name.Length>60)throw new Exception("Kategori adı 1–60 karakter olmalı.");return name;}
        internal Button AddCommandButton(string label,Color color,Action click,int col,int row)
        {Button b=Action(label,color,delegate{owner.Safe(click);},155);b.Dock=DockStyle.Fill;b.Margin=new(3);commands.Controls.Add(b,col,row);return b;}

        internal void AddCategory(){string name=AskCategoryName("Yeni Kategori");if(name is null)return;Db.Execute("INSERT INTO stok_kategorileri(ad) VALUES(@a)",("@a",name));LoadCategories(name);}
        internal void RenameCategory()
        {
            // Cancelling or keeping the same name ends without touching the database.
            var oldName=SelectedCategory()??throw new Exception("Kategori seçin.");var name=AskCategoryName("",oldName);if(name is null||name==oldName)return;
            if(RalranorDialogs.Show(dlg,$"'{oldName}' kategorisi ve bağlı ürünler '{name}' olarak güncellensin mi?","Onay",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            // All three updates share one transaction, so the category, its products and its
            // colour setting are renamed together. The colour key moves only when no key for the
            // new name exists: renaming Meyve to Sebze turns kategori_renk_Meyve into
            // kategori_renk_Sebze unless that key is already present.
            RunInTransaction((conn,tx)=>{ExecuteInTransaction(conn,tx,"UPDATE stok_kategorileri SET ad=@new WHERE ad=@old",("@new",name),("@old",oldName));
                ExecuteInTransaction(conn,tx,"UPDATE urunler SET kategori=@new WHERE kategori=@old",("@new",name),("@old",oldName));
                ExecuteInTransaction(conn,tx,"UPDATE ayarlar SET anahtar=@new WHERE anahtar=@old AND NOT EXISTS(SELECT 1 FROM ayarlar WHERE anahtar=@new)",("@new","kategori_renk_"+name),("@old","kategori_renk_"+oldName));});
            LoadCategories(name);
        }
        internal void MoveProductsToCategory()
        {
            string oldName=SelectedCategory()??throw new Exception("Kaynak kategori seçin.");
            // The source is excluded from the targets, so the list can be empty, and that case is
            // reported before the dialog opens.
            var categories=Db.Query("SELECT ad FROM stok_kategorileri WHERE ad<>@a ORDER BY ad",("@a",oldName));
            if(categories.Rows.Count==0)throw new Exception("Ürünleri taşıyabileceğiniz başka bir kategori yok.");
            using var f=Modal("Hedef Kategori Seç",490,245);
            var target=new ComboBox{Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList,Font=new(UiFonts.Family,12)};
            foreach(DataRow r in categories.Rows)target.Items.Add(r["ad"].ToString()!);target.SelectedIndex=0;
            var move=Action("Hedefe Taşı",Blue,delegate{f.DialogResult=DialogResult.OK;f.Close();},170);move.Dock=DockStyle.Right;f.AcceptButton=move;
            var body=new Panel{Dock=DockStyle.Fill,Padding=new(20)};body.Controls.Add(target);body.Controls.Add(move);f.Controls.Add(body);
            if(f.ShowDialog(dlg)!=DialogResult.OK)return;var selectedTarget=target.SelectedItem!.ToString()!;
            // The count is used only for the confirmation text.
            int count=Convert.ToInt32(Db.Query("SELECT COUNT(*) FROM urunler WHERE kategori=@c",("@c",oldName)).Rows[0][0]);
            if(RalranorDialogs.Show(dlg,$"{count} ürün '{oldName}' kategorisinden '{selectedTarget}' kategorisine taşınsın mı?","Toplu Taşıma Onayı",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
            // Toplu taşıma tüm satırları tek transaction ve bağlanmış parametrelerle günceller.
            RunInTransaction((conn,tx)=>ExecuteInTransaction(conn,tx,"UPDATE urunler SET kategori=@new WHERE kategori=@old",("@new",selectedTarget),("@old",oldName)));
            // Reselects the source category, so its count, now 0, is visible.
            LoadCategories(oldName);
        }
        internal void ChooseCategoryColor()
        {string name=SelectedCategory()??throw new Exception("Kategori seçin.");using var colors=new ColorDialog{AllowFullOpen=true,FullOpen=true,Color=Color.FromArgb(240,248,255)};
            // The picked colour is blended two thirds toward white: pure red (255,0,0) becomes
            // (255,170,170).
            if(colors.ShowDialog(dlg)!=DialogResult.OK)return;var pale=colors.Color;var saved=Color.FromArgb((pale.R+510)/3,(pale.G+510)/3,(pale.B+510)/3);
            // Stored as the ARGB integer under kategori_renk_ plus the name, replacing any earlier
            // value.
            Db.Execute("INSERT INTO ayarlar(anahtar,deger) VALUES(@k,@v) ON CONFLICT(anahtar) DO UPDATE SET deger=excluded.deger",("@k","kategori_renk_"+name),("@v",saved.ToArgb().ToString()));
        }
        internal void DeleteCategory()
        {
            // Deletion is refused while any product still uses the category.
            string name=SelectedCategory()??throw new Exception("Kategori seçin.");int count=Convert.ToInt32(Db.Query("SELECT COUNT(*) FROM urunler WHERE kategori=@c",("@c",name)).Rows[0][0]);
            if(count>0)throw new Exception($"Bu kategoride {count} ürün var. Önce başka kategoriye taşıyın.");
            if(RalranorDialogs.Show(dlg,"Kategori silinsin mi? "+name,"Onay",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
            // Passing null makes LoadCategories fall back to the current row, whose name no longer
            // exists, so no row is reselected.
            Db.Execute("DELETE FROM stok_kategorileri WHERE ad=@c",("@c",name));LoadCategories(null);
        }
        internal void CloseDialog()=>dlg.Close();
    }
}
