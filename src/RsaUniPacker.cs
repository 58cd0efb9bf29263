/*
 * Packs data into a self-describing hybrid envelope and unpacks it. The payload is encrypted with
 * a fresh Rijndael key and IV, that key and IV are wrapped with RSA-OAEP for the master key and
 * for each extra key, and the ciphertext is signed with the master private key. The envelope
 * starts with the sender's public key XML. The unpacking side loads it into _rsaOutWorkValidate,
 * both to check the signature and, on a later EncryptData call, to wrap the AES key for that
 * sender too. Decryption finds a wrapped slot it can open by comparing an RSA-decrypted block with
 * a fixed 200-byte check pattern, and a static counter tracks consecutive failed unpacks across
 * all instances.
 */
namespace InstUniPacker
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    ///     Инициализируется мастер ключами. Если мастер ключей нет - будет нулевая подпись!
    /// </summary>
    public class RsaUniPacker
    {
        /// <summary>
        /// Every RSA ciphertext and signature is read back as a fixed 256-byte block, which holds
        /// for 2048-bit keys (2048 / 8 = 256), so XML keys loaded later must be of this size as
        /// well.
        /// </summary>
        public const int KEY_SIZE_INT = 2048;

        public const string ERR_NO_VALID_KEY = "NO_VALID_KEY";

        // Сервис с ключевой парой unlock контента
        private readonly RSACryptoServiceProvider _rsaIn;

        // Дополнительные ключи
        private readonly List<RSACryptoServiceProvider> _rsaOutOthers;

        // Сервис проверки сеттинга
        private RSACryptoServiceProvider _rsaOutWorkValidate;

        // защитный текст, для проверки типичный ответ - Истина
        private readonly byte[] _assertString;
        /// <summary>
        ///     Sequental fails while decryption
        ///     Количество последовательных неудачных попыток распаковки
        /// </summary>
        public static int SequentalErrors = 0;

        /// <summary>
        ///     Инициализируется мастер ключами. Если мастер ключей нет - будет нулевая подпись!
        /// </summary>
        public RsaUniPacker(string masterRSAKeys)
        {
            // A new 2048-bit provider generates its own random pair. Master XML replaces it when
            // given, otherwise the random pair stays in use for signing and for the first wrapped
            // slot.
            this._rsaIn = RsaUniPacker.GenRSAProvider(RsaUniPacker.KEY_SIZE_INT);
            if (!string.IsNullOrEmpty(masterRSAKeys))
            {
                this._rsaIn.FromXmlString(masterRSAKeys);
            }

            this._rsaOutOthers = new List<RSACryptoServiceProvider>();
            // Check pattern of 200 bytes of 0x01, wrapped with each RSA key so an unpacker can
            // tell which slot its private key really opens; 200 bytes fits the 214-byte OAEP SHA-1
            // limit of a 2048-bit key (256 - 2*20 - 2).
            this._assertString = new byte[200];
            for (var i = 0; i < this._assertString.Length; i++)
            {
                this._assertString[i] = 0x01;
            }
        }

        /// <summary>
        ///     Инициализируется мастер ключами и что угодно
        ///     Если мастер ключей нет - будет нулевая подпись!
        /// </summary>
        /// <param name="masterRSAKeys">
        ///     XML мастер ключей
        /// </param>
        /// <param name="otherKeyPairs">Список XML доп. ключей</param>
        public RsaUniPacker(string masterRSAKeys, IEnumerable<string> otherKeyPairs)
        {
            // Extra keys are only used for Encrypt, so public-only XML is enough; a malformed
            // entry makes FromXmlString throw out of the constructor.
            this._assertString = new byte[200];
            for (var i = 0; i < this._assertString.Length; i++)
            {
                this._assertString[i] = 0x01;
            }
            this._rsaIn = RsaUniPacker.GenRSAProvider(RsaUniPacker.KEY_SIZE_INT);
            if (!string.IsNullOrEmpty(masterRSAKeys))
            {
                this._rsaIn.FromXmlString(masterRSAKeys);
            }

            this._rsaOutOthers = new List<RSACryptoServiceProvider>();
            // A null list is accepted and leaves the extra key list empty.
            if (otherKeyPairs != null)
            {
                foreach (var otherKeyPair in otherKeyPairs)
                {
                    var otherRsa = RsaUniPacker.GenRSAProvider(RsaUniPacker.KEY_SIZE_INT);
                    otherRsa.FromXmlString(otherKeyPair);
                    this._rsaOutOthers.Add(otherRsa);
                }
            }
        }

        public static int PackerState = int.MaxValue;

        #region Rsa

        /// <summary>
        ///     Отдает криптопровайдер с ключами KEY_SIZE_INT бит
        /// </summary>
        /// <returns>
        ///     The <see cref="RSACryptoServiceProvider" />.
        /// </returns>
        public static RSACryptoServiceProvider GenRSAProvider(int keysize) =>
            new RSACryptoServiceProvider(keysize);

        /// <summary>
        /// Деструктор объекта
        /// </summary>
        ~RsaUniPacker()
        {
            // Releases key material of every provider held; _rsaOutWorkValidate stays null until
            // something has been decrypted.
            if (this._rsaIn != null)
            {
                this._rsaIn.Clear();
            }

            if (this._rsaOutWorkValidate != null)
            {
                this._rsaOutWorkValidate.Clear();
            }

            if (this._rsaOutOthers == null) return;

            foreach (var otherRsa in this._rsaOutOthers)
            {
                otherRsa.Clear();
            }
        }

        /// <summary>
        ///     Отдает пару XML ключей
        /// </summary>
        /// <returns>
        ///     The <see cref="string" />.
        /// </returns>
        public string GenKeysPair()
        {
            // The result is the private-and-public XML, an empty line, then the public-only XML of
            // one freshly generated pair, which is cleared before returning.
            var res = RsaUniPacker.GenRSAProvider(RsaUniPacker.KEY_SIZE_INT);
            var keys = new StringBuilder();

            keys.AppendLine(res.ToXmlString(true));
            keys.AppendLine();
            keys.Append(res.ToXmlString(false));
            res.Clear();

            return keys.ToString();
        }

        /// <summary>
        ///     Криптопровайдер для проверки авторизации пакетов
        /// </summary>
        public RSACryptoServiceProvider CipherProvider => this._rsaOutWorkValidate;

        #endregion

        public byte[] EncryptData(string source)
        {
            return this._EncryptData(source);
        }

        public byte[] EncryptData(byte[] source)
        {
            return this._EncryptData(source);
        }

        /// <summary>
        /// Builds the envelope in this order: 512-byte public key XML, then the 256-byte wrapped
        /// check pattern, IV and key for _rsaIn. A 4-byte entry count follows, then 768 bytes per
        /// extra key, a 256-byte signature and the AES ciphertext. With two extra keys and no
        /// validate key the header is 512 + 768 + 4 + 2*768 + 256 = 3076 bytes.
        /// </summary>
        private byte[] _EncryptData(object source)
        {
            var resultList = new List<byte>();

            // Добавляем публичный ключ чтобы расшифровать посылку и проверить подпись
            var xmlKeyBytes = new List<byte>(Encoding.ASCII.GetBytes(this._rsaIn.ToXmlString(false)));

            // Zero padding to a constant 512 bytes lets the reader take a fixed block and strip
            // trailing zeros; the ASCII public XML must not exceed 512 bytes.
            while (xmlKeyBytes.Count < 512)
            {
                xmlKeyBytes.Add(0);
            }

            resultList.AddRange(xmlKeyBytes.ToArray());

            // Добавляем защитную строку для расшифровки основного ключа
            resultList.AddRange(this._rsaIn.Encrypt(this._assertString, true));

            var rijAlg = new RijndaelManaged();
            rijAlg.GenerateIV();
            rijAlg.GenerateKey();

            resultList.AddRange(this._rsaIn.Encrypt(rijAlg.IV, true));
            resultList.AddRange(this._rsaIn.Encrypt(rijAlg.Key, true));

            if (this._rsaOutWorkValidate != null)
            {
                // After a package has been decrypted, _rsaOutWorkValidate holds the sender's
                // public key. It is put first temporarily so the sender also gets a wrapped copy
                // of the AES key, the count written next includes it, and it is removed again
                // after the loop.
                this._rsaOutOthers.Insert(0, this._rsaOutWorkValidate);
            }

            resultList.AddRange(BitConverter.GetBytes(this._rsaOutOthers.Count));

            foreach (var otherRsa in this._rsaOutOthers)
            {
                resultList.AddRange(otherRsa.Encrypt(this._assertString, true));
                resultList.AddRange(otherRsa.Encrypt(rijAlg.IV, true));
                resultList.AddRange(otherRsa.Encrypt(rijAlg.Key, true));
            }

            if (this._rsaOutWorkValidate != null)
            {
                this._rsaOutOthers.Remove(this._rsaOutWorkValidate);
            }

            var encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

            var msEncrypt = new MemoryStream();
            var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

            // Strings go through StreamWriter's default UTF-8 encoding; byte arrays through
            // BinaryWriter.Write(byte[]), which writes the raw bytes without a length prefix.
            if (source is string)
            {
                var swEncrypt = new StreamWriter(csEncrypt);
                swEncrypt.Write(source);
                swEncrypt.Close();
            }
            else
            {
                var wEncrypt = new BinaryWriter(csEncrypt);
                wEncrypt.Write((byte[]) source);
                wEncrypt.Close();
            }

            // Closing the writer already closed the CryptoStream, flushing the final padded block;
            // MemoryStream.ToArray still works after Close.
            csEncrypt.Close();
            msEncrypt.Close();

            rijAlg.Clear();
            var dataEncrypted = msEncrypt.ToArray();

            // The signature covers only the AES ciphertext, not the header; when signing fails
            // SignData returns 256 zero bytes, so the layout stays the same size.
            resultList.AddRange(this.SignData(dataEncrypted));

            resultList.AddRange(dataEncrypted);

            return resultList.ToArray();
        }

        /// <summary>
        /// </summary>
        /// <param name="sourceBytes"></param>
        /// <returns>Результат распаковки с признаком, сломался ли объект</returns>
        public RsaUniPackerResult DecryptData(byte[] sourceBytes)
        {
            return this._DecryptData(sourceBytes, false);
        }

        /// <summary>
        /// </summary>
        /// <param name="sourceBytes"></param>
        /// <returns>Результат распаковки с признаком, сломался ли объект</returns>
        public RsaUniPackerResult DecryptData2(byte[] sourceBytes)
        {
            return this._DecryptData(sourceBytes, true);
        }

        /// <summary>
        /// Walks the envelope front to back, removing consumed bytes from inputList; isBinaryForced
        /// picks byte output over text. Short or malformed input makes RemoveRange, FromXmlString
        /// or Decrypt throw, and the outer catch then sets IsErrorDecryption, stores the exception
        /// and increments SequentalErrors.
        /// </summary>
        private RsaUniPackerResult _DecryptData(byte[] sourceBytes, bool isBinaryForced)
        {
            var resultPacker = new RsaUniPackerResult
                                   {
                                       IsSigned = false,
                                       DecriptionResult = string.Empty,
                                       IsErrorDecryption = false
                                   };

            var rijAlg = new RijndaelManaged();

            var inputList = new List<byte>(sourceBytes);

            // The embedded public key overwrites this provider just below, so the generated pair
            // only matters if loading it fails.
            if (this._rsaOutWorkValidate == null)
            {
                // Дадим нулевую подпись
                this._rsaOutWorkValidate = RsaUniPacker.GenRSAProvider(RsaUniPacker.KEY_SIZE_INT);
            }

            try
            {
                var xmlKeyBytes = new List<byte>(sourceBytes.Take(512));
                inputList.RemoveRange(0, 512);
                // Strips the packer's trailing zero padding before parsing the XML.
                while (xmlKeyBytes.Last() == 0)
                {
                    xmlKeyBytes.RemoveAt(xmlKeyBytes.Count - 1);
                }

                this._rsaOutWorkValidate.FromXmlString(Encoding.ASCII.GetString(xmlKeyBytes.ToArray()));
                xmlKeyBytes.Clear();

                var assertionGood = false;
                var pwdKeys = new List<byte>(inputList.Take(256));
                inputList.RemoveRange(0, 256);

                // Starts as 200 zero bytes, which do not match the 0x01 pattern, so a failed RSA
                // decrypt below leaves the check false.
                var defAssert = new byte[this._assertString.Length];

                try
                {
                    defAssert = this._rsaIn.Decrypt(pwdKeys.ToArray(), true);
                }
                catch
                {
                }

                pwdKeys.Clear();
                // The first slot is the one wrapped with the sender's master key. If our _rsaIn
                // opens it, the IV and key follow directly and the extra entries are skipped at
                // 768 bytes each.
                if ( // Чей-то особый ключ
                    this._IsValidEncryptionKeyAssertation(defAssert))
                {
                    var ivKey = new List<byte>(inputList.Take(256));
                    inputList.RemoveRange(0, 256);
                    // Take(16) and Take(32) give Rijndael a 128-bit IV and a 256-bit key.
                    rijAlg.IV = this._rsaIn.Decrypt(ivKey.ToArray(), true).Take(16).ToArray();
                    ivKey.Clear();

                    // Ключ AES заворачиваем
                    var rijKey = new List<byte>(inputList.Take(256));
                    inputList.RemoveRange(0, 256);
                    rijAlg.Key = this._rsaIn.Decrypt(rijKey.ToArray(), true).Take(32).ToArray();
                    rijKey.Clear();

                    // Пропускаем не нужные ключики
                    var skipcount = BitConverter.ToInt32(inputList.Take(4).ToArray(), 0);
                    inputList.RemoveRange(0, 4);
                    inputList.RemoveRange(0, skipcount * 3 * 256);
                    assertionGood = true;
                }
                else
                {
                    // этот ключ не нам предложен
                    // посмотрим что другие ключики скажут
                    inputList.RemoveRange(0, 512);
                    // Here the master slot's IV and key (512 bytes) have been skipped, and each
                    // extra entry is tried in turn with our private key. After a match the
                    // remaining entries are skipped whole; an entry whose check block fails has
                    // its IV and key skipped.
                    var otherKeysCount = BitConverter.ToInt32(inputList.Take(4).ToArray(), 0);
                    inputList.RemoveRange(0, 4);
                    for (var i = 0; i < otherKeysCount; i++)
                    {
                        if (assertionGood)
                        {
                            // Если ключ подошел, можно просто пропускать
                            inputList.RemoveRange(0, 3 * 256);
                        }
                        else
                        {
                            // если ключ еще не подошел, то можно и попробовать
                            pwdKeys = new List<byte>(inputList.Take(256));

                            inputList.RemoveRange(0, 256);

                            try
                            {
                                defAssert = this._rsaIn.Decrypt(pwdKeys.ToArray(), true);
                            }
                            catch
                            {
                            }

                            pwdKeys.Clear();
                            if (this._IsValidEncryptionKeyAssertation(defAssert))
                            {
                                var ivKey = new List<byte>(inputList.Take(256));
                                inputList.RemoveRange(0, 256);
                                rijAlg.IV = this._rsaIn.Decrypt(ivKey.ToArray(), true).Take(16).ToArray();
                                ivKey.Clear();

                                // Ключ AES заворачиваем
                                var rijKey = new List<byte>(inputList.Take(256));
                                inputList.RemoveRange(0, 256);
                                rijAlg.Key = this._rsaIn.Decrypt(rijKey.ToArray(), true).Take(32).ToArray();
                                rijKey.Clear();
                                assertionGood = true;
                            }
                            else
                            {
                                // этот ключ для нас слишком заковыристый
                                // всегда можно пропустить, таким образом
                                inputList.RemoveRange(0, 512);
                            }
                        }
                    }
                }

                // No slot opened with our private key; throwing sends control to the catch, so the
                // result is flagged as an error.
                if (!assertionGood)
                {
                    throw new Exception(ResourceStrings.GetString(-1240419861));
                }

                // Сигнатура
                var signature = new List<byte>(inputList.Take(256));
                inputList.RemoveRange(0, 256);
                // The signature is checked against the public key carried in this same package
                // header. A failed check only sets IsSigned to false, and decryption still
                // proceeds.
                resultPacker.IsSigned = RsaUniPacker.VerifyData(
                    this._rsaOutWorkValidate,
                    inputList.ToArray(),
                    signature.ToArray());

                var decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);
                var msDecrypt = new MemoryStream(inputList.ToArray());
                var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);

                if (isBinaryForced)
                {
                    var brDecrypt = new BinaryReader(csDecrypt);
                    var resultList = new List<byte>();
                    // Starting at 32 KB enters the loop, which ends when Read returns 0 at end of
                    // stream; Take(bytesread) keeps only the filled part of each buffer.
                    var bytesread = 1 << 15;

                    while (bytesread > 0)
                    {
                        var temp = new byte[1 << 15];
                        bytesread = brDecrypt.Read(temp, 0, 1 << 15);
                        resultList.AddRange(temp.Take(bytesread));
                    }

                    resultPacker.DecriptionResult = RsaUniPacker.ByteArrayToString(resultList.ToArray());
                }
                else
                {
                    // Text mode decodes with StreamReader's default UTF-8, matching the
                    // StreamWriter used when packing strings.
                    var srDecrypt = new StreamReader(csDecrypt);
                    resultPacker.DecriptionResult = srDecrypt.ReadToEnd();
                }

                // A success resets the shared counter of consecutive failures.
                RsaUniPacker.SequentalErrors = 0;
            }
            catch (Exception e)
            {
                resultPacker.IsErrorDecryption = true;
                resultPacker.DecytionException = e;
                RsaUniPacker.SequentalErrors++;
            }
            finally
            {
                rijAlg.Clear();
                inputList.Clear();
            }

            return resultPacker;
        }

        /// <summary>
        /// Packs raw bytes two per UTF-16 char in machine byte order. For 5 bytes this makes (5 +
        /// 1) / 2 = 3 chars, and the last char's second byte stays zero.
        /// </summary>
        private static string ByteArrayToString(byte[] toStr)
        {
            var chars = new char[(toStr.Length + 1) / 2];
            Buffer.BlockCopy(toStr, 0, chars, 0, toStr.Length);
            return new string(chars);
        }

        /// <summary>
        /// Проверить что зашифрованы истиные данные
        /// </summary>
        /// <param name="byteList">
        ///     The byte list.
        /// </param>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        private bool _IsValidEncryptionKeyAssertation(IEnumerable<byte> byteList)
        {
            try
            {
                // The indexed Where compares each byte with _assertString at the same position,
                // and any mismatch gives false. Input longer than 200 bytes throws on the index,
                // which the catch turns into false.
                return !byteList.Where(this._IsNotTheSameValueByte).Any(); // если true то объект был не корректен
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Подписать область памяти
        /// </summary>
        /// <param name="dataToSign">
        ///     The data to sign.
        /// </param>
        /// <returns>
        ///     The <see cref="byte" /> array.
        /// </returns>
        public byte[] SignData(byte[] dataToSign)
        {
            try
            {
                // Needs a private key in _rsaIn; a public-only master key throws here, and the 256
                // zero bytes below are returned instead.
                return this._rsaIn.SignData(dataToSign, new SHA1CryptoServiceProvider());
            }
            catch
            {
            }

            return new byte[256];
        }

        /// <summary>
        /// Валидация данных
        /// </summary>
        /// <param name="provider">
        ///     Провайдер
        /// </param>
        /// <param name="dataToVerify">
        ///     Входная память
        /// </param>
        /// <param name="signature">
        ///     Выходная подпись
        /// </param>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        public static bool VerifyData(
            RSACryptoServiceProvider provider,
            byte[] dataToVerify,
            byte[] signature)
        {
            try
            {
                // Any exception, such as a malformed signature or key, is reported as false.
                return provider.VerifyData(dataToVerify, new SHA1CryptoServiceProvider(), signature);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Сравнить с гарантированным эталоном
        /// </summary>
        /// <param name="input"> The input. </param>
        /// <param name="index"> The index. </param>
        /// <returns> The System.Boolean. </returns>
        private bool _IsNotTheSameValueByte(byte input, int index)
        {
            return this._assertString[index] != input;
        }
    }

    /// <summary>
    /// Outcome of one unpack: the text or byte-packed string, the signature flag, and the error
    /// flag with its exception, which stays null on success.
    /// </summary>
    public class RsaUniPackerResult
    {
        public string DecriptionResult { get; set; }

        public bool IsSigned { get; set; }

        public bool IsErrorDecryption { get; set; }

        public Exception DecytionException { get; set; }

        public override string ToString()
        {
            // Falls back to the type name when there is no content, for example after a failed
            // unpack, where DecriptionResult stays empty.
            return string.IsNullOrEmpty(this.DecriptionResult) ? base.ToString() : this.DecriptionResult;
        }
    }
}
