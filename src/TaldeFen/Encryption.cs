/*
 * Byte-array encrypt and decrypt contract that NortaRixTitleFile uses for its whole payload.
 */
namespace TaldeFen
{
    public interface Encryption
    {
        byte[] Encrypt(byte[] source);
        byte[] Decrypt(byte[] source);
    }
}
