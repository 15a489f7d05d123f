/*
 * Tests the key store that gives each discovered encoder of an encrypted collection a key with an
 * MKI, raises key and collection events, and answers key, certificate and stream lookups. Each
 * test gets a fresh store whose events are recorded into two lists, and Dispose releases it. A
 * collection and its encoder may arrive in either order, and a key appears once both are known.
 * The timer tests shorten the shared static check frequency only while the store is built, and
 * give the key a one-second life to watch it renew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Serialization;
using Lantedor.Archiver.Encryption;
using Lantedor.Archiver.Encryption.Events;
using Lantedor.Archiver.Entities;
using Lantedor.Archiver.Entities.Entities.ArchiverCollection;
using Lantedor.Directory.Proxy.Helpers;
using Lantedor.Sentinel.Common.Config.Enumerations;
using Lantedor.VideoSurveillance.StreamProvider.Playback.Common.Data;
using Xunit;
using CommonEncryptionType = Lantedor.VideoSurveillance.Common.Enumerations.EncryptionType;

namespace Lantedor.Archiver.Encryption.Tests
{
    public class EncryptionKeyCollectionTests : IDisposable
    {
        /// <summary>
        /// Written under a lock because key events may arrive on the timer thread; WaitForKey reads
        /// under the same lock.
        /// </summary>
        private readonly List<EncryptionMasterKeyUpdatedEventArgs> m_keyEvents = new List<EncryptionMasterKeyUpdatedEventArgs>();
        private readonly List<EncryptionCollectionUpdatedEventArgs> m_collectionEvents = new List<EncryptionCollectionUpdatedEventArgs>();
        /// <summary>
        /// A fresh encoder per test keeps guids apart between tests; Collection derives the
        /// collection guid from it.
        /// </summary>
        private readonly Guid m_encoder = Guid.NewGuid();
        /// <summary>
        /// Not readonly because RestartWithAKeyChangingEverySecond replaces the store.
        /// </summary>
        private EncryptionKeyCollection m_keys;

        public EncryptionKeyCollectionTests()
        {
            m_keys = Watch(new EncryptionKeyCollection());
        }

        public void Dispose()
        {
            m_keys.Dispose();
        }

        /// <summary>
        /// Test data is found next to the test binaries, not in the working directory;
        /// CertificateManagerTests uses this too.
        /// </summary>
        internal static string DataFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
        }

        internal static X509Certificate2 Pfx(string name)
        {
            return new X509Certificate2(DataFile(name + ".pfx"), "test");
        }

        /// <summary>
        /// The id is read from the PEM itself, so lookups by id match what CertificateManager
        /// computes.
        /// </summary>
        private static EncryptionCertificate Certificate(string name)
        {
            var pem = File.ReadAllText(DataFile(name + ".pem"));
            return new EncryptionCertificate { Id = CertificateManager.GetCertificateGuid(pem), CertificateData = pem };
        }

        /// <summary>
        /// Must run before any register or discover call, or events raised earlier would not be
        /// recorded.
        /// </summary>
        private EncryptionKeyCollection Watch(EncryptionKeyCollection keys)
        {
            keys.EncryptionMasterKeyUpdated += (sender, e) => { lock (m_keyEvents) { m_keyEvents.Add(e); } };
            keys.EncryptionCollectionUpdated += (sender, e) => m_collectionEvents.Add(e);
            return keys;
        }

        /// <summary>
        /// A new key store whose timer checks every second, holding a key of m_encoder that expires after one second.
        /// </summary>
        private void RestartWithAKeyChangingEverySecond()
        {
            m_keys.Dispose();
            // The frequency is put back right after construction so other tests keep the default
            // of 10 seconds; the shorter value only takes effect if the store reads it while being
            // built.
            var frequency = ArchiverCollectionStaticConfiguration.Instance.EncryptionKeyTimerUpdateFrequency;
            ArchiverCollectionStaticConfiguration.Instance.EncryptionKeyTimerUpdateFrequency = 1;
            m_keys = Watch(new EncryptionKeyCollection());
            ArchiverCollectionStaticConfiguration.Instance.EncryptionKeyTimerUpdateFrequency = frequency;

            var collection = Collection(Certificate("alpha"));
            // With a one-second key life and a one-second check, MKI 1 should be followed by MKI 2
            // within a few seconds.
            collection.EncryptionKeyChangeFrequency = 1;
            Register(collection);
            Discover();
        }

        private bool WaitForKey(uint mki, double seconds)
        {
            // Polls the recorded events until one has this MKI or the time runs out; false means
            // none came in time.
            return SpinWait.SpinUntil(() => { lock (m_keyEvents) { return m_keyEvents.Any(e => e.EncryptionKeyId == mki); } }, TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// The archiver's collection of m_encoder: its Guid is the encoder's settings guid.
        /// </summary>
        private ArchiverCollection Collection(params EncryptionCertificate[] certificates)
        {
            // AtRest with a key life of 3600, so no key expires during an ordinary test.
            return new ArchiverCollection
            {
                Guid = m_encoder.TransformEncoderGuid(CameraHelper.VideoEncoderGuidTypes.Settings),
                Encoders = { m_encoder },
                EncryptionType = EncryptionType.AtRest,
                EncryptionCertificates = certificates.ToList(),
                AllowOlderClientsToDecrypt = true,
                EncryptionKeyChangeFrequency = 3600
            };
        }

        private void Register(params ArchiverCollection[] collections)
        {
            m_keys.RegisterEntities(collections.ToList());
        }

        private void Discover(params Guid[] encoders)
        {
            // With no argument, the test's own encoder is discovered.
            m_keys.HandleDiscoveredEncoders(encoders.DefaultIfEmpty(m_encoder).ToList());
        }

        /// <summary>
        /// Both orders, register then discover or discover then register, must end with exactly one
        /// key event.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DiscoveredEncoderOfAnEncryptedCollectionGetsAKey(bool registerFirst)
        {
            var collection = Collection(Certificate("alpha"));
            if (registerFirst)
            {
                Register(collection);
            }
            Discover();
            if (!registerFirst)
            {
                Register(collection);
            }

            var key = Assert.Single(m_keyEvents);
            // The first key has MKI 1 and a 30-byte value, and is announced for this collection
            // and encoder.
            Assert.Equal((collection.Guid, m_encoder, 1u, 30), (key.Collection, key.Encoder, key.EncryptionKeyId, key.EncryptionKeyValue.Length));
            Assert.Contains(m_collectionEvents, e => e.Collection == collection.Guid && e.Encoders.SequenceEqual(new[] { m_encoder }) && e.Type == CommonEncryptionType.AtRest);
        }

        [Fact]
        public void DiscoveredVideoEncoderGetsOneKeyForEachOfItsStreams()
        {
            var live = Guid.NewGuid();
            var recording = Guid.NewGuid();
            Register(Collection(Certificate("alpha")));

            m_keys.HandleDiscoveredVideoEncoders(new[] { new VideoEncoder { Guid = m_encoder, StreamUsages = { [StreamUsage.Live] = live, [StreamUsage.Recording] = recording } } });

            Assert.Superset(new HashSet<Guid> { live, recording }, new HashSet<Guid>(m_keyEvents.Select(e => e.Encoder)));
            // Every key event carries one value and one MKI, so the streams share the encoder's
            // key.
            Assert.Single(m_keyEvents.Select(e => Convert.ToBase64String(e.EncryptionKeyValue) + e.EncryptionKeyId).Distinct());
        }

        [Fact]
        public void KeyInformationHoldsTheKeyEncryptedForTheCertificate()
        {
            var alpha = Certificate("alpha");
            Register(Collection(alpha));
            Discover();

            // Encoder and stream are the same guid here, since Discover announced the encoder
            // itself.
            var information = m_keys.GetEncryptionKeyInformation(m_encoder, m_encoder, alpha.Id);

            Assert.Equal(1u, information.Mki);
            // Roc has one entry per usage, Live first, even though no stream usages were set on
            // the collection.
            Assert.Equal(new List<StreamUsage> { StreamUsage.Live, StreamUsage.Recording }, information.Roc.Select(r => r.Usage).ToList());
            // Decrypting with alpha's private key must give the value raised in the key event.
            Assert.Equal(m_keyEvents.Single().EncryptionKeyValue, CertificateManager.DecryptAsBytes(information.Key.EncryptedKey, Pfx("alpha")));
            Assert.Equal(Tuple.Create(alpha.Id, Pfx("alpha").Thumbprint), information.Certificates.Single());
        }

        [Fact]
        public void InTransitCertificateGetsThePlainKeyAndAnUnknownCertificateNone()
        {
            Register(Collection(Certificate("alpha"), new EncryptionCertificate { Id = StreamingType.CertificateInTransit }));
            Discover();

            // For the in-transit pseudo certificate, EncryptedKey is the key value itself.
            Assert.Equal(m_keyEvents.Single().EncryptionKeyValue, m_keys.GetEncryptionKeyInformation(m_encoder, m_encoder, StreamingType.CertificateInTransit).Key.EncryptedKey);
            // An id not in the collection gives information with a null Key rather than an
            // exception.
            Assert.Null(m_keys.GetEncryptionKeyInformation(m_encoder, m_encoder, Guid.NewGuid()).Key);
        }

        [Fact]
        public void NoKeyWithoutEncryptionAndNoKeyInformationWithoutKeyOrEncoder()
        {
            var alpha = Certificate("alpha");
            var collection = Collection(alpha);
            collection.EncryptionType = EncryptionType.None;
            Register(collection);
            Discover();

            Assert.Empty(m_keyEvents);
            // Without encryption no MKI is made, so the lookup throws; an unknown encoder throws
            // with another message.
            Assert.Equal("MKI not found", Assert.Throws<Exception>(() => m_keys.GetEncryptionKeyInformation(m_encoder, m_encoder, alpha.Id)).Message);
            Assert.StartsWith("Unable to find the encoder collection", Assert.Throws<Exception>(() => m_keys.GetEncryptionKeyInformation(Guid.NewGuid(), Guid.NewGuid(), alpha.Id)).Message);
        }

        [Fact]
        public void ChainEncryptedKeyComesBackOnlyThroughEachCertificateInReverseOrder()
        {
            var alpha = Certificate("alpha");
            var bravo = Certificate("bravo");
            // Registered as bravo then alpha, yet the information lists alpha first and layer 0
            // belongs to alpha.
            var collection = Collection(bravo, alpha);
            collection.UseChainEncryption = true;
            // With older clients not allowed, the key below is expected to use OAEP.
            collection.AllowOlderClientsToDecrypt = false;
            Register(collection);
            Discover();

            var information = m_keys.GetEncryptionKeyInformation(m_encoder, m_encoder, bravo.Id);
            var key = information.Key;

            Assert.Equal(new[] { alpha.Id, bravo.Id }, information.Certificates.Select(c => c.Item1));
            Assert.True(key.UseOaep);
            // Alpha's private key cannot open bravo's layer, so each layer needs its own
            // certificate.
            Assert.ThrowsAny<CryptographicException>(() => ((RSACryptoServiceProvider)Pfx("alpha").PrivateKey).Decrypt(key.DecryptionKeys[1], true));
            var bytes = key.EncryptedKey;
            // Layers are removed in reverse: layer 1 with bravo, applied last, then layer 0 with
            // alpha.
            foreach (var (layer, name) in new[] { (1, "bravo"), (0, "alpha") })
            {
                var keyAndIv = ((RSACryptoServiceProvider)Pfx(name).PrivateKey).Decrypt(key.DecryptionKeys[layer], true);
                // Each decrypted blob is the AES key followed by the IV; the test takes 32 bytes
                // as a 256-bit key.
                using (var aes = new AesManaged { Key = keyAndIv.Take(32).ToArray(), IV = keyAndIv.Skip(32).ToArray() })
                {
                    bytes = aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length);
                }
            }
            Assert.Equal(m_keyEvents.Single().EncryptionKeyValue, bytes);
        }

        [Fact]
        public void RocIsCarriedForTheUsageOfItsStreamOnly()
        {
            var live = Guid.NewGuid();
            var recording = Guid.NewGuid();
            var alpha = Certificate("alpha");
            var collection = Collection(alpha);
            // With the device and its usages set, each stream gets a key event: live first, then
            // recording.
            collection.VideoEncoderDevice = m_encoder;
            collection.VideoEncoderUsages.Add(new VideoEncoderUsage { Usage = StreamUsage.Live, StreamId = live });
            collection.VideoEncoderUsages.Add(new VideoEncoderUsage { Usage = StreamUsage.Recording, StreamId = recording });
            Register(collection);
            Discover();

            // Sets Roc 5 at reference 1234 for Live only; Recording keeps 0 and 0.
            m_keys.UpdateEncryptionKeyRoc(m_encoder, live, 5, 1234, new List<StreamUsage> { StreamUsage.Live });

            Assert.Equal(new[] { live, recording }, m_keyEvents.Select(e => e.Encoder));
            Assert.Equal(new[] { (StreamUsage.Live, 5u, 1234u), (StreamUsage.Recording, 0u, 0u) },
                         m_keys.GetEncryptionKeyInformation(m_encoder, live, alpha.Id).Roc.Select(r => (r.Usage, r.RocValue, r.RocRef)));
        }

        [Fact]
        public void TimerReplacesAnExpiredKey()
        {
            RestartWithAKeyChangingEverySecond();

            // MKI 2, the key that replaces the expired MKI 1, must appear within 10 seconds.
            Assert.True(WaitForKey(2, 10));
        }

        [Fact]
        public void RegisteringAgainRenewsTheKeyOnlyWhenTheCertificatesChange()
        {
            Register(Collection(Certificate("alpha")));
            Discover();

            // Same certificate again: no new key, still one event.
            Register(Collection(Certificate("alpha")));
            Assert.Single(m_keyEvents);

            Register(Collection(Certificate("bravo")));
            Assert.Equal(new[] { 1u, 2u }, m_keyEvents.Select(e => e.EncryptionKeyId));
        }

        [Fact]
        public void RemovingACollectionDropsOnlyTheEncodersNoOtherCollectionUses()
        {
            var shared = Guid.NewGuid();
            var removed = Collection(Certificate("alpha"));
            removed.Encoders.Add(shared);
            // The second collection also lists the shared encoder, so removing the first keeps
            // that encoder's stream list.
            Register(removed, new ArchiverCollection { Guid = Guid.NewGuid(), Encoders = { shared } });
            Discover(m_encoder, shared);
            m_collectionEvents.Clear();

            m_keys.RemoveEntities(new List<Guid> { removed.Guid });

            var update = Assert.Single(m_collectionEvents);
            // The removal announces the collection with zero encoders and no encryption.
            Assert.Equal((removed.Guid, 0, CommonEncryptionType.None), (update.Collection, update.Encoders.Count, update.Type));
            Assert.False(m_keys.HasArchiverCollection(removed.Guid));
            // The encoder used only by the removed collection is dropped.
            Assert.Null(m_keys.GetStreamList(m_encoder));
            Assert.NotNull(m_keys.GetStreamList(shared));
        }

        [Fact]
        public void CertificateListNamesEachCertificateOfTheEncodersCollection()
        {
            var alpha = Certificate("alpha");
            Register(Collection(alpha));

            var writer = new StringWriter();
            // BuildXml takes the store, encoder and stream; its result must serialize to the
            // thumbprint and guid elements.
            new XmlSerializer(typeof(EncryptionListXml)).Serialize(writer, EncryptionKeyCollection.BuildXml(m_keys, m_encoder, m_encoder));

            Assert.Contains($"<CertificateThumbprint>{Pfx("alpha").Thumbprint}</CertificateThumbprint>", writer.ToString());
            Assert.Contains($"<CertificateGuid>{alpha.Id}</CertificateGuid>", writer.ToString());
        }

        [Fact]
        public void LookUpsFindTheRegisteredCollectionCertificateAndStreams()
        {
            var alpha = Certificate("alpha");
            var collection = Collection(alpha);
            Register(collection);
            Discover();

            // Lookups return the registered instances themselves.
            Assert.Same(collection, m_keys.GetArchiverCollection(collection.Guid));
            Assert.True(m_keys.HasArchiverCollection(collection.Guid));
            Assert.Same(alpha, m_keys.GetCertificate(m_encoder, alpha.Id));
            Assert.Same(collection, m_keys.GetCollectionsWithEncoder(m_encoder).Single());
            Assert.Equal(new[] { m_encoder }, m_keys.GetStreamList(m_encoder));
            Assert.Equal(Pfx("alpha").Thumbprint, m_keys.GetX509Certificate(alpha.Id).Thumbprint);
        }

        [Fact]
        public void InvokeCollectionUpdateAnnouncesEveryCollection()
        {
            var other = new ArchiverCollection { Guid = Guid.NewGuid() };
            // Collection() with no certificates still has the guid derived from m_encoder, which
            // the assertion below relies on.
            Register(Collection(), other);
            m_collectionEvents.Clear();

            m_keys.InvokeCollectionUpdate();

            // Compared sorted, as the order of the announcements is not checked.
            Assert.Equal(new[] { Collection().Guid, other.Guid }.OrderBy(x => x), m_collectionEvents.Select(e => e.Collection).OrderBy(x => x));
        }

        [Fact]
        public void ConfigurationReportsCollectionsEncodersAndWaitingEncoders()
        {
            var collection = Collection(Certificate("alpha"));
            var waiting = Guid.NewGuid();
            // Discovered before registering; the waiting encoder belongs to no collection and
            // stays in the report's waiting list.
            Discover(m_encoder, waiting);
            Register(collection);

            var report = m_keys.Configuration();

            Assert.Contains($"CollectionId: {collection.Guid}", report);
            Assert.Contains($"EncoderId: {m_encoder}", report);
            Assert.Contains("Mki: 1 (IsSet=True)", report);
            // The report format is matched exactly, including the line break after the count.
            Assert.Contains($"Discovered, Waiting for encoder Count:1{Environment.NewLine}", report);
            Assert.Contains(waiting.ToString(), report);
        }

        [Fact]
        public void DisposeStopsTheTimer()
        {
            RestartWithAKeyChangingEverySecond();

            // Disposed while the key still changes every second; no MKI beyond the last may appear
            // within 2.5 seconds.
            m_keys.Dispose();
            // Read after Dispose, so a key raised just before stopping counts as the last.
            var lastMki = m_keyEvents.Max(e => e.EncryptionKeyId);

            Assert.False(WaitForKey(lastMki + 1, 2.5));
        }
    }
}
