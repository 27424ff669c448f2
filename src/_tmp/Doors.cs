// TEMPORARY placeholder so the build can report further; delete this file when the real type is written.
namespace RALRANOR.Veresiye.Doors { class _Placeholder{} }
namespace RALRANOR.Veresiye.Licensing { class _Placeholder{} }
namespace RALRANOR.Veresiye.Reports { class _Placeholder{} }
