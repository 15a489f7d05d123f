namespace Lantedor.VideoSurveillance.Common.Crypto
{
    /// <summary>
    /// Decrypted bytes held in secure memory.
    /// </summary>
    public interface ISecureMemory
    {
    }
}
