/*
 * Passed to UdpTool.SetEncryptionMode; AES pairs with devices run with --aes.
 */
namespace LocalTool.Tools
{
    public enum EncryptionMode
    {
        None,
        AES
    }
}
