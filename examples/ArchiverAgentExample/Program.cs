/*
 * Runs the archiver agent's steps against one encoder. It turns each PEM file named on the command
 * line into a certificate, builds an at-rest collection for a new encoder guid, and hands both to
 * an EncryptionKeyCollection. The calls come in a set order: the handlers are subscribed, the
 * collection is registered, and the encoder is reported as discovered. Only then is its key
 * information read, printed and written as XML, followed by the configuration text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Lantedor.Archiver.Encryption;
using Lantedor.Archiver.Entities;
using Lantedor.Directory.Proxy.Helpers;
using Lantedor.VideoSurveillance.StreamProvider.Playback.Common.Data;

namespace ArchiverAgentExample
{
    /// <summary>
    /// Plays the archiver agent's part: registers the collection of a new encoder, discovers the encoder and asks for its key.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no certificate file there is nothing to encrypt for, and the later
            // certificates[0] lookup needs at least one, so it exits with 1.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono ArchiverAgentExample.exe certificate.pem [certificate.pem ...]");
                return 1;
            }

            var encoder = Guid.NewGuid();
            var certificates = args.Select(File.ReadAllText)
                                   .Select(pem => new EncryptionCertificate { Id = CertificateManager.GetCertificateGuid(pem), CertificateData = pem })
                                   .ToList();
            // The collection guid is the Settings guid of the encoder: the encoder guid with byte
            // 15 set to 0. Two PEM files give UseChainEncryption true, one gives false, and 3600
            // seconds makes a new key each hour.
            var collection = new ArchiverCollection
            {
                Guid = encoder.TransformEncoderGuid(CameraHelper.VideoEncoderGuidTypes.Settings),
                Encoders = { encoder },
                EncryptionType = EncryptionType.AtRest,
                EncryptionCertificates = certificates,
                UseChainEncryption = certificates.Count > 1,
                EncryptionKeyChangeFrequency = 3600
            };

            using (var keys = new EncryptionKeyCollection())
            {
                // Subscribed before RegisterEntities, so any event raised by registration or
                // discovery is printed.
                keys.EncryptionCollectionUpdated += (sender, e) =>
                    Console.WriteLine($"EncryptionCollectionUpdated: collection {e.Collection}, encoders [{string.Join(",", e.Encoders)}], type {e.Type}");
                keys.EncryptionMasterKeyUpdated += (sender, e) =>
                    Console.WriteLine($"EncryptionMasterKeyUpdated: collection {e.Collection}, stream {e.Encoder}, MKI {e.EncryptionKeyId}, key of {e.EncryptionKeyValue.Length} bytes");

                keys.RegisterEntities(new List<ArchiverCollection> { collection });
                keys.HandleDiscoveredEncoders(new List<Guid> { encoder });

                var information = keys.GetEncryptionKeyInformation(encoder, encoder, certificates[0].Id);
                Console.WriteLine($"MKI: {information.Mki}");
                foreach (var roc in information.Roc)
                {
                    Console.WriteLine($"Roc {roc.Usage}: {roc.RocValue} at {roc.RocRef}");
                }
                foreach (var certificate in information.Certificates)
                {
                    Console.WriteLine($"Certificate {certificate.Item1}: {certificate.Item2}");
                }
                // Key can be null, and then the line reports 0 bytes.
                Console.WriteLine($"Encrypted key: {information.Key?.EncryptedKey.Length ?? 0} bytes");

                new XmlSerializer(typeof(EncryptionListXml)).Serialize(Console.Out, EncryptionKeyCollection.BuildXml(keys, encoder, encoder));
                Console.WriteLine();
                Console.Write(keys.Configuration());
            }

            return 0;
        }
    }
}
