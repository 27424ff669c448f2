// TEMPORARY placeholder so the build can report further; delete this file when the real type is written.
namespace RALRANOR.Veresiye.DeviceIntegrations { class ScaleReading{} }
