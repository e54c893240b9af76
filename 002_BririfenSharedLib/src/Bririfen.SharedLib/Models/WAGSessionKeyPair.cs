/*
 * Holds separate receive and send key bytes as public array fields, both null until assigned.
 */
namespace Bririfen.SharedLib.Models
{
    public class WAGSessionKeyPair
    {
        public byte[] receiveKey;
        public byte[] sendKey;
    }
}
