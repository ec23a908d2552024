// Stand-in of ManyMonkeys.Cryptography.Twofish: a SymmetricAlgorithm whose CBC transforms hand the cipher work to BouncyCastle's TwofishEngine.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ManyMonkeys.Cryptography
{
    /// <summary>
    /// Twofish with a 128-bit block, in CBC mode only.
    /// </summary>
    public class Twofish : SymmetricAlgorithm
    {
        public Twofish()
        {
            LegalBlockSizesValue = new[] { new KeySizes(128, 128, 0) };
            LegalKeySizesValue = new[] { new KeySizes(128, 256, 64) };
            BlockSizeValue = 128;
            KeySizeValue = 256;
            ModeValue = CipherMode.CBC;
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new TwofishTransform(true, rgbKey, rgbIV);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new TwofishTransform(false, rgbKey, rgbIV);
        }

        public override void GenerateKey()
        {
            KeyValue = new byte[KeySizeValue / 8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(KeyValue);
            }
        }

        public override void GenerateIV()
        {
            IVValue = new byte[BlockSizeValue / 8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(IVValue);
            }
        }
    }

    /// <summary>
    /// CBC encryptor or decryptor over whole 16-byte blocks. The encryptor pads a last partial
    /// block with zero bytes and a closing byte holding the pad count; the decryptor removes no
    /// padding (the caller does).
    /// </summary>
    internal sealed class TwofishTransform : ICryptoTransform
    {
        private const int BlockSize = 16;

        private readonly bool m_encrypting;
        private readonly CbcBlockCipher m_cipher;

        internal TwofishTransform(bool encrypting, byte[] key, byte[] iv)
        {
            m_encrypting = encrypting;
            m_cipher = new CbcBlockCipher(new TwofishEngine());
            m_cipher.Init(encrypting, new ParametersWithIV(new KeyParameter(key), iv));
        }

        public int InputBlockSize
        {
            get { return BlockSize; }
        }

        public int OutputBlockSize
        {
            get { return BlockSize; }
        }

        public bool CanTransformMultipleBlocks
        {
            get { return true; }
        }

        public bool CanReuseTransform
        {
            get { return true; }
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount % BlockSize != 0)
                throw new CryptographicException("Input is not a whole number of blocks.");

            for (int i = 0; i < inputCount; i += BlockSize)
            {
                m_cipher.ProcessBlock(inputBuffer, inputOffset + i, outputBuffer, outputOffset + i);
            }
            return inputCount;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            int remainder = inputCount % BlockSize;
            byte[] input;
            if (remainder == 0)
            {
                input = new byte[inputCount];
                Buffer.BlockCopy(inputBuffer, inputOffset, input, 0, inputCount);
            }
            else if (m_encrypting)
            {
                // zero bytes, then the number of pad bytes as the last byte
                int padCount = BlockSize - remainder;
                input = new byte[inputCount + padCount];
                Buffer.BlockCopy(inputBuffer, inputOffset, input, 0, inputCount);
                input[input.Length - 1] = (byte)padCount;
            }
            else
            {
                throw new CryptographicException("Cipher text is not a whole number of blocks.");
            }

            byte[] output = new byte[input.Length];
            TransformBlock(input, 0, input.Length, output, 0);
            // back to the iv, so the transform can be used again
            m_cipher.Reset();
            return output;
        }

        public void Dispose()
        {
        }
    }
}
