namespace RALRANOR.Veresiye;
/// <summary>
/// One photo file matched to a product by barcode or stock code in a bulk photo preview. A row
/// that cannot be applied carries CanApply=false and the reason in Message.
/// </summary>
internal sealed record BulkProductPhoto(int Id,string Name,string Code,string File,bool HasPhoto)
{
    public bool CanApply{get;init;}=true;
    public string Message{get;init;}=HasPhoto?"Mevcut fotoğraf değişecek":"Yeni fotoğraf";
    public string ProductName=>Name;public string FileName=>Path.GetFileName(File);
}
