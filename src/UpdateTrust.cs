/*
 * Holds compile-time update-trust constants: a flag marking the publisher key as a test key, a
 * switch that keeps stage-4 installation off, and a base64 public key string.
 */
namespace RALRANOR.Veresiye;

internal static class UpdateTrust
{
    internal const bool TestPublisherKey = true;
    /// <summary>
    /// These are const values, so code that reads them has them compiled in and must be rebuilt to
    /// see a change.
    /// </summary>
    internal const bool Stage4InstallEnabled = false;
    internal const string PublicKeySpkiBase64 = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA1cE3ol8ci8pEzePcQRd62LXWULC9VRe6icnlXoJHY7QK5YT42yTRO5GWaHmhA/6G4rUnsi1v5RHB86/WIAUA9Pud/WcVsjjsa/0gztNOyN/T1TdP6N2n7PmJYToxcpGdET+q1a+ycawW3sDrl2PQBn5/t1N/yknLPmq0cxGzBAQehg2UJqTe/FqSm46NbG1/dAgvOt1pYLNu9sEKrbxAN4O0kht7BtvrevXDOhX6VIIz072utt4d05h2QqckPobkOGb74TWOmdDA+rgGZAOsxt841GALIMYKKdpOTWhOfrgV/0PtrdSQgjD4Le0J6wxr6wL9zouVf6iA95YuGHmNNY8JxjsFjfqHKBVuY3pBc5IR8EHn0/3JCzFJsy1ihKhZtyQRn/kZ5g7Fn/uNeH+KKorCDENs6i83qvv0FJHP38nPoea1odSsBNLOAHISanWDdoAT2RKkwrrD88HhXT188rb5cHhdZy/X9QB6ZZE2ZTb4i/88M45f4RUEZz0ziuSJAgMBAAE=";
}
