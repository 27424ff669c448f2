// TEMPORARY placeholder so the build can report further; delete this file when the real type is written.
namespace RALRANOR.Veresiye.Models { class _Placeholder{} }
namespace RALRANOR.Veresiye.Data { class _Placeholder{} }
namespace RALRANOR.Veresiye.Objects { class _Placeholder{} }
