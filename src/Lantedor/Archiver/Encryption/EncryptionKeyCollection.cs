using Lantedor.Archiver.Encryption.Events;
using Lantedor.Archiver.Entities;
using Lantedor.Diagnostics;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics.Timing;
using Lantedor.Directory.Proxy.Helpers;
using Lantedor.Sentinel.Common.Config.Enumerations;
using Lantedor.Video.IO.Metadata.EncryptionSpecificTypes;
using Lantedor.VideoSurveillance.Common;
using Lantedor.VideoSurveillance.Common.Crypto;
using Lantedor.VideoSurveillance.Common.Enumerations;
using Lantedor.VideoSurveillance.StreamProvider.Playback.Common.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

#pragma warning disable CA1001, CA1000, CA1305, CA1307, CA1810

namespace Lantedor.Archiver.Encryption
{
    /// <summary>
    /// Collection used to store encryption keys
    /// Handle key expiration and all the logic for key generation
    /// Is thread safe and will lock when needed to remain thread safe
    /// </summary>
    public class EncryptionKeyCollection : IDisposable
    {
        protected readonly ILogger m_logger;
        /// <summary>
        /// Timer that update andn expired encryption master keys.
        /// </summary>
        private readonly ITimer m_keyUpdateTimer;

        /// <summary>
        /// Archiver collections by collection id.
        /// </summary>
        private readonly Dictionary<Guid, ArchiverCollection> m_archiverCollection = new Dictionary<Guid, ArchiverCollection>(FairGuidComparer.Default);

        /// <summary>
        /// This entry is present from construction, so lookups for the in-transit id always
        /// resolve. UpdateCertificates only adds ids not yet present, so collection data never
        /// replaces it.
        /// </summary>
        private readonly Dictionary<Guid, ICertificate> m_certificates = new Dictionary<Guid, ICertificate>(FairGuidComparer.Default)
        {[StreamingType.CertificateInTransit] = new DummyCertificate()};

        /// <summary>
        /// Dictionary conatining encoder collection entity containing their encryption keys.
        /// </summary>
        private readonly Dictionary<Guid, EncryptionKeyEncoderCollection> m_encryptionKeyEncoderCollection = new Dictionary<Guid, EncryptionKeyEncoderCollection>(FairGuidComparer.Default);

        /// <summary>
        /// Lock on access of the key
        /// </summary>
        private readonly ReaderWriterLockSlim m_readWriteLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// List of discovered encoders waiting for an archiver collection to be received
        /// </summary>
        private readonly HashSet<Guid> m_discoveredWaitingForEncoderConfiguration = new HashSet<Guid>(FairGuidComparer.Default);

        /// <summary>
        /// Event triggered when certificates and streams are changed.
        /// </summary>
        public event EventHandler<EncryptionCollectionUpdatedEventArgs> EncryptionCollectionUpdated;

        /// <summary>
        /// Event triggered when a new key is generated.
        /// </summary>
        public event EventHandler<EncryptionMasterKeyUpdatedEventArgs> EncryptionMasterKeyUpdated;

        /// <summary>
        /// Constructor
        /// </summary>
        public EncryptionKeyCollection()
        {
            // Create the logger that will log to the sentinel console and the archiver agent log
            m_logger = GlobalLogManager.CreateInstanceLogger(this);
            
            m_keyUpdateTimer = TimeProvider.Current.GetNewTimer();
            m_keyUpdateTimer.Elapsed += OnUpdateKey;
            // EncryptionKeyTimerUpdateFrequency is in seconds and Interval is in milliseconds; for
            // example, 60 gives 60000.
            m_keyUpdateTimer.Interval = Lantedor.Archiver.Entities.Entities.ArchiverCollection.ArchiverCollectionStaticConfiguration.Instance.EncryptionKeyTimerUpdateFrequency * 1000;
            m_keyUpdateTimer.AutoReset = true;
            m_keyUpdateTimer.Enabled = true;
            m_keyUpdateTimer.Start();
        }

        /// <summary>
        /// Dispose the encryption key collection
        /// </summary>
        public void Dispose()
        {
            // The timer is disposed before the logger so that no new tick logs to a disposed
            // logger.
            m_keyUpdateTimer.Dispose();
            // Dispose the logger to close the log file (to be sure any pending call to the log will be made)
            m_logger.Dispose();
        }

        /// <summary>
        /// Timer used to update keys on timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="elapsedEventArgs"></param>
        private void OnUpdateKey(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            // The frequency is re-read on every tick, so a configuration change applies from the
            // next interval without recreating the timer.
            m_keyUpdateTimer.Interval = Lantedor.Archiver.Entities.Entities.ArchiverCollection.ArchiverCollectionStaticConfiguration.Instance.EncryptionKeyTimerUpdateFrequency * 1000;

            m_logger.Debug?.Trace("Timer fired, attempting to update expired keys");

            // UpdateKeys validates that the write lock is held, because it clears and regenerates
            // keys.
            using (m_readWriteLock.WriteLock())
            {
                UpdateKeys();
            }
        }

        /// <summary>
        /// Build the XML from the certficates.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="encoderGuid"></param>
        /// <param name="elementaryGuid"></param>
        /// <returns></returns>
        public static EncryptionListXml BuildXml(EncryptionKeyCollection collection, Guid encoderGuid, Guid elementaryGuid)
        {
            // Note : The elementaryGuid is not used because the certificates are the same for both stream.

            var xmlContent = new EncryptionListXml() { Certificates = new List<XmlCertificate>() };

            // Archiver collections are looked up by the Settings form of the encoder guid, not the
            // raw encoder guid.
            var guid = encoderGuid.TransformEncoderGuid(CameraHelper.VideoEncoderGuidTypes.Settings);

            var archiver = collection.GetArchiverCollection(guid);
            if (archiver != null)
            {
                foreach (var certificate in archiver.EncryptionCertificates)
                {
                    var cert = collection.GetX509Certificate(certificate.Id);
                    // Certificates whose data failed to load are left out of the XML.
                    if (cert != null)
                    {
                        xmlContent.Certificates.Add(new XmlCertificate()
                        {
                            CertificateThumbprint = cert.Thumbprint,
                            CertificateGuid = certificate.Id
                        });
                    }
                }
            }
            // Returns an empty certificate list when no collection matches.
            return xmlContent;
        }

        /// <summary>
        /// Get the collection for a specified collection id.
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public ArchiverCollection GetArchiverCollection(Guid collection)
        {
            // Nested read locks are allowed because the lock uses
            // LockRecursionPolicy.SupportsRecursion. Several callers already hold a read,
            // upgradeable or write lock when they get here.
            using (m_readWriteLock.ReadLock())
            {
                if (!m_archiverCollection.TryGetValue(collection, out var archiverCollection))
                {
                    m_logger.Warning?.Trace( $"Could not find collection with id {collection}");
                }

                // Returns null when the id is unknown.
                return archiverCollection;
            }
        }

        /// <summary>
        /// Get the certificate with the specified ID.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="certificateId"></param>
        /// <returns></returns>
        public IEncryptionCertificate GetCertificate(Guid collection, Guid certificateId)
        {
            var guid = collection.TransformEncoderGuid(CameraHelper.VideoEncoderGuidTypes.Settings);
            var archiverCollection = GetArchiverCollection(guid);

            IEncryptionCertificate encryptionCertificate = null;

            using (m_readWriteLock.ReadLock())
            {
                if (archiverCollection != null)
                {
                    var encCertificates = archiverCollection.EncryptionCertificates.Where(certificate => certificate.Id == certificateId).ToList();

                    // Both zero matches and duplicate ids return null with a warning.
                    if (encCertificates.Count == 1)
                    {
                        encryptionCertificate = encCertificates.First();
                    }
                    else
                    {
                        m_logger.Warning?.Trace($"Cannot find certificate with guid {collection} or multiple certificates found {encCertificates.Count}");
                    }
                }
            }

            return encryptionCertificate;
        }

        /// <summary>
        /// Get all the collections the encoder is a part of
        /// </summary>
        /// <param name="encoderId">Encoder that exist in the collections</param>
        /// <param name="fCheckForEncryption">True to only get collection with encryption, false for all collections</param>
        /// <returns>List of collections that contain the encoder</returns>
        public IEnumerable<ArchiverCollection> GetCollectionsWithEncoder(Guid encoderId, bool fCheckForEncryption = true)
        {
            using (m_readWriteLock.ReadLock())
            {
                // This returns a deferred query over the live dictionary, so enumeration happens
                // when the caller iterates. With fCheckForEncryption false, every collection
                // containing the encoder is returned regardless of encryption type.
                return m_archiverCollection.Values.Where(c => c.Encoders.Contains(encoderId) &&
                                                              (fCheckForEncryption && c.EncryptionType.IsAnyEncryptionEnabled()
                                                            || !fCheckForEncryption));
            }
        }

        /// <summary>
        /// Returns the encryption key information to be send along with each packet.
        /// </summary>
        /// <param name="collectionId">Encoder Id that the key is situated under</param>
        /// <param name="certificateId">Encryption certificate key</param>
        /// <returns>List of encrypted keys</returns>
        public EncryptionKeyContainer GetEncryptionKeyInformation(Guid collectionId, Guid elementaryId, Guid certificateId)
        {
            using (m_readWriteLock.ReadLock())
            {
                // This throws when neither the elementary id nor the collection id has an encoder
                // collection. GetMki below also throws until a key has been generated.
                var encoderCollection = GetEncryptionKeyEncoderCollection(collectionId, elementaryId);

                var guid = collectionId.TransformEncoderGuid(CameraHelper.VideoEncoderGuidTypes.Settings);

                var archiver = GetArchiverCollection(guid);

                var mki = GetMki(encoderCollection);
                var roc = GetRoc(encoderCollection);
                var certificateThumbprint = new List<Tuple<Guid, string>>();

                if (archiver.UseChainEncryption)
                {
                    // With chain encryption, every certificate of the collection is listed,
                    // ordered by Name to match the order used in EncryptAndSaveKey. Any
                    // certificate id missing from m_certificates gives a null value here.
                    var certificates = archiver.EncryptionCertificates.ToDictionary(x => x.Id, x => GetX509Certificate(x.Id)).OrderBy(x => x.Value.Name);

                    certificateThumbprint.AddRange(certificates.Select(x => new Tuple<Guid, string>(x.Key, x.Value.Thumbprint)));
                }
                else
                {
                    // Without chain encryption, only the requested certificate is listed; its
                    // thumbprint is null if that certificate is not loaded.
                    certificateThumbprint.Add(new Tuple<Guid, string>(certificateId, GetX509Certificate(certificateId)?.Thumbprint));
                }

                // A missing key for the certificate yields a null encrypted key in the container
                // rather than an exception.
                var encryptedKey = GetEncryptedKey(encoderCollection, certificateId);

                return new EncryptionKeyContainer(mki, roc, encryptedKey?.Clone(), certificateThumbprint);
            }
        }

        /// <summary>
        /// Get the list of streams of the specified encoder
        /// </summary>
        /// <param name="encoderId">Encoder to get the stream list for</param>
        /// <returns>List of streams for the encoder</returns>
        public List<Guid> GetStreamList(Guid encoderId)
        {
            using (m_readWriteLock.ReadLock())
            {
                // Returns null when the encoder is unknown.
                return GetEncryptionKeyEncoderCollection(encoderId)?.Streams.ToList();
            }
        }

        /// <summary>
        /// Returns a certificate based on ID.
        /// </summary>
        /// <param name="certificateId">Certificate ID</param>
        /// <returns>Returns the certificate object</returns>
        public ICertificate GetX509Certificate(Guid certificateId)
        {
            ICertificate certificate = null;

            using (m_readWriteLock.ReadLock())
            {
                if (!m_certificates.TryGetValue(certificateId, out certificate))
                {
                    m_logger.Warning?.Trace($"Cannot find certificate with certificate id {certificateId}");
                }
            }

            // Returns null when the certificate was never loaded or failed to load.
            return certificate;
        }

        /// <summary>
        /// Handle all newly discovered video encoders.<para/>
        /// The encoder might be a part of multiple set, we must handle all of them.
        /// </summary>
        /// <param name="videoEncoders">List of video encoders</param>
        public void HandleDiscoveredVideoEncoders(IEnumerable<VideoEncoder> videoEncoders)
        {
            m_logger.Debug?.Trace("Updating keys for newly discovered encoders");

            // The input is materialized once because it is enumerated twice, for the guids and for
            // the stream updates.
            var videoEncoderList = videoEncoders.ToList();

            var encoders = new List<EncryptionKeyEncoderCollection>();

            // Matching collections are gathered under the upgradeable lock before upgrading to
            // write. Only one thread can hold the upgradeable lock at a time, so concurrent
            // discovery and registration calls run one after another.
            using (m_readWriteLock.UpgradeableReadLock())
            {
                var encoderGuids = videoEncoderList.Select(x => x.Guid).Distinct(FairGuidComparer.Default);

                var archiverCollections = new List<ArchiverCollection>();

                foreach (var encoderGuid in encoderGuids)
                {
                    // An encoder can belong to several collections, and the same collection can be
                    // added once per encoder; Distinct below removes the repeats.
                    archiverCollections.AddRange(m_archiverCollection.Values.Where(x => x.Encoders.Contains(encoderGuid)));
                }

                using (m_readWriteLock.WriteLock())
                {
                    foreach (var videoEncoder in videoEncoderList)
                    {
                        // A newly created encoder collection is also put on the waiting list until
                        // a collection listing it is registered.
                        var encoderCollection = CreateOrGetEncryptionKeyEncoderCollection(videoEncoder.Guid);

                        // Several usages may share one stream id, so Streams holds each id once
                        // while StreamUsages keeps every usage.
                        encoderCollection.Streams = videoEncoder.StreamUsages.Values.Distinct().ToList();

                        encoderCollection.StreamUsages =
                            videoEncoder.StreamUsages.ToDictionary(x => x.Key, y => y.Value);

                        //Add encoders that needs to have a key update.
                        encoders.Add(encoderCollection);
                    }

                    // This must run before UpdateKeys. A freshly created encoder collection has an
                    // empty EncryptionTypePerCollection, so GenerateKeyForEncoder returns false
                    // for it until UpdateCollection has filled that map.
                    UpdateCollection(archiverCollections.Distinct());

                    // Keys are generated for every encoder passed in, whether or not they have
                    // expired.
                    UpdateKeys(encoders);
                }
            }
        }

        /// <summary>
        /// Handle newly discovered stream service encoders
        /// </summary>
        /// <param name="encoderGuids">List of encoders discovered</param>
        public void HandleDiscoveredEncoders(List<Guid> encoderGuids)
        {
            m_logger.Debug?.Trace("Updating keys for newly discovered encoders");

            var encoders = new List<EncryptionKeyEncoderCollection>();

            var archiverCollections = new List<ArchiverCollection>();

            using (m_readWriteLock.UpgradeableReadLock())
            {
                foreach (var encoderGuid in encoderGuids)
                {
                    archiverCollections.AddRange(m_archiverCollection.Values.Where(x => x.Encoders.Contains(encoderGuid)));
                }

                using (m_readWriteLock.WriteLock())
                {
                    foreach (var encoderGuid in encoderGuids)
                    {
                        var encoderCollection = CreateOrGetEncryptionKeyEncoderCollection(encoderGuid);
                        // A stream service encoder has a single stream whose id is the encoder
                        // guid itself.
                        encoderCollection.Streams.Clear();
                        encoderCollection.Streams.Add(encoderGuid);

                        encoders.Add(encoderCollection);
                    }

                    UpdateCollection(archiverCollections.Distinct());

                    UpdateKeys(encoders);
                }
            }
        }

        /// <summary>
        /// Determines whether the EncryptionKeyCollection has a collection with the specified ID.
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public bool HasArchiverCollection(Guid collection)
        {
            using (m_readWriteLock.ReadLock())
            {
                return m_archiverCollection.ContainsKey(collection);
            }
        }
        /// <summary>
        /// Called by ArchiverAgent to register Entities
        /// </summary>
        /// <param name="collections"></param>
        public void RegisterEntities(List<ArchiverCollection> collections)
        {
            m_logger.Debug?.Trace("Registering archiver collections");

            using (m_readWriteLock.UpgradeableReadLock())
            {
                foreach (var entity in collections)
                {
                    foreach (var encoder in entity.Encoders)
                    {
                        // Encoders listed by a received collection leave the waiting list. Entries
                        // still on the list are protected from removal by RemoveEncoders.
                        if (m_discoveredWaitingForEncoderConfiguration.Remove(encoder))
                        {
                            m_logger.Debug?.Trace($"Removing key {encoder} from the waiting list");
                        }
                    }
                }

                using (m_readWriteLock.WriteLock())
                {
                    // Order matters here. UpdateCollection fills each existing encoder
                    // collection's EncryptionTypePerCollection. RemoveUnusedEncoders then drops
                    // encoder collections that no collection lists, except those on the waiting
                    // list. UpdateCertificates loads any new certificates before UpdateKeys
                    // encrypts with them. If that order changes, EncryptAndSaveKey cannot find the
                    // certificate and removes the key for that id.
                    UpdateCollection(collections);
                    RemoveUnusedEncoders();
                    UpdateCertificates(collections);
                    UpdateKeys();
                }
            }
        }

        /// <summary>
        /// Called by ArchiverAgent to remove entities
        /// </summary>
        /// <param name="collections"></param>
        public void RemoveEntities(List<Guid> collections)
        {
            m_logger.Debug?.Trace("Removing archiver collections");

            using (m_readWriteLock.WriteLock())
            {
                foreach (var collection in collections)
                {
                    // Listeners receive an empty encoder list with EncryptionType.None for the
                    // removed collection. Handlers run synchronously on this thread while the
                    // write lock is held.
                    InvokeCollectionUpdated(collection, new List<Guid>(), Lantedor.VideoSurveillance.Common.Enumerations.EncryptionType.None);
                    CleanUpEncryptionKeyEncoderCollection(collection);
                }
            }
        }

        /// <summary>
        /// Update encryption key information such as roc and rtpTimeStamp.
        /// </summary>
        /// <param name="collectionId">Collection Id</param>
        /// <param name="elementaryId">Encoder Id</param>
        /// <param name="nRoc">New roc value</param>
        /// <param name="nRtpTimeStamp">new rtp time stamp</param>
        /// <param name="usages">Streams usages associated with the roc and rtptimestamp</param>
        public void UpdateEncryptionKeyRoc(Guid collectionId, Guid elementaryId, uint nRoc, uint nRtpTimeStamp, List<StreamUsage> usages)
        {
            m_logger.Info?.Trace($"Updating roc for encoder: {elementaryId} new roc: {nRoc}");

            using (m_readWriteLock.UpgradeableReadLock())
            {
                var encoderCollection = GetEncryptionKeyEncoderCollection(collectionId, elementaryId);

                using (m_readWriteLock.WriteLock())
                {
                    // ROC values are stored per elementary stream id as (RocValue, RocRef) and
                    // read back in GetRoc. This throws if no encoder collection exists for either
                    // id.
                    encoderCollection.StreamRoc[elementaryId] = (nRoc, nRtpTimeStamp);
                }
            }
        }

        /// <summary>
        /// Call the event handler to trigger the encryption collection updated event.
        /// </summary>
        public void InvokeCollectionUpdate()
        {
            // Some connections may not be initialized at this stage
            // So generating some events will force all encoders to reset consumers (even if when it's not needed)

            using (m_readWriteLock.ReadLock())
            {
                // Events are raised for every collection even when nothing changed, so consumers
                // reset.
                foreach (var encryptionCollection in m_archiverCollection.Values)
                {
                    InvokeCollectionUpdated(encryptionCollection.Guid, encryptionCollection.Encoders, encryptionCollection.EncryptionType.ToCommonEncryptionType());
                }
            }
        }

        /// <summary>
        /// Return the configuration of the ArchiverCollection
        /// </summary>
        /// <remarks>
        /// This Method is invoked via sentinel commands
        /// </remarks>
        /// <returns></returns>
        [UserCommand("Archiver Agent commands"), DebugMethod(DisplayName = "EncryptionKey collection", Description = "Display the detail of encryptionkey collection")]
        public string Configuration()
        {
            var sb = new StringBuilder();

            using (m_readWriteLock.ReadLock())
            {
                sb.AppendLine("ArchiverCollection list");
                sb.AppendLine("----------------------------------------------------------------------------------------");
                foreach (var collection in m_archiverCollection.Values)
                {
                    sb.Append(collection);
                    sb.AppendLine("***********************************");
                }

                sb.AppendLine("EncryptionKeyEncoderCollection list");
                sb.AppendLine("----------------------------------------------------------------------------------------");
                foreach (var encoderCollection in m_encryptionKeyEncoderCollection.Values)
                {
                    sb.Append(encoderCollection);
                    // This marks encoder collections whose streams are still waiting for a
                    // collection.
                    if (encoderCollection.Streams.Any(c => m_discoveredWaitingForEncoderConfiguration.Contains(c)))
                    {
                        sb.AppendLine("Waiting for encoder");
                    }

                    sb.AppendLine("***********************************");
                }

                if (m_discoveredWaitingForEncoderConfiguration.Any())
                {
                    sb.AppendLine($"Discovered, Waiting for encoder Count:{m_discoveredWaitingForEncoderConfiguration.Count}");
                    sb.AppendLine("----------------------------------------------------------------------------------------");

                    foreach (var guid in m_discoveredWaitingForEncoderConfiguration.OrderBy(c => c))
                    {
                        sb.AppendLine(guid.ToString());
                    }

                    sb.AppendLine("***********************************");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Clean up the encrypton collection for a specified collection.
        /// </summary>
        /// <param name="collection">Collection to remove.</param>
        private void CleanUpEncryptionKeyEncoderCollection(Guid collection)
        {
            m_logger.Info?.Trace($"Removing archiver collection {collection}");

            ValidateWriteLockHeld();

            if (m_archiverCollection.TryGetValue(collection, out var entity))
            {
                foreach (var encoder in entity.Encoders)
                {
                    // A count of 1 means only the collection being removed still lists this
                    // encoder. This holds only because the collection itself leaves
                    // m_archiverCollection after this loop.
                    if (GetCollectionsWithEncoder(encoder, false).Count() == 1)
                    {
                        m_logger.Info?.Trace($"Removing encoder collection {encoder}");
                        m_encryptionKeyEncoderCollection.Remove(encoder);
                        if (m_discoveredWaitingForEncoderConfiguration.Remove(encoder))
                        {
                            m_logger.Debug?.Trace($"Removing key {encoder} from the waiting list");
                        }
                    }
                }
            }

            m_archiverCollection.Remove(collection);
            // The collection id itself can be on the waiting list, so it is removed too.
            if (m_discoveredWaitingForEncoderConfiguration.Remove(collection))
            {
                m_logger.Debug?.Trace($"Removing key {collection} from the waiting list");
            }
        }

        /// <summary>
        /// Encrypt key for every certificate.
        /// </summary>
        /// <param name="certificateIds">List of certificate that'll be associated with the key</param>
        /// <param name="key">Key of an encoder</param>
        /// <param name="encryptionCollection">Encoder the key will be associated with</param>
        /// <param name="useChainEncryption">Toggle chain encryption</param>
        /// <param name="allowOlderClientsToDecrypt"></param>
        private void EncryptAndSaveKey(List<Guid> certificateIds, byte[] key, EncryptionKeyEncoderCollection encryptionCollection, bool useChainEncryption, bool allowOlderClientsToDecrypt)
        {
            ValidateWriteLockHeld();

            // Chain encryption applies only with more than one certificate. A single certificate
            // goes through the per-certificate path even when chain encryption is on.
            if (useChainEncryption && certificateIds.Count > 1)
            {
                try
                {
                    var certificates = certificateIds.Select(x => !m_certificates.ContainsKey(x) ? null : m_certificates[x]).ToList();

                    if (certificates.Any(x => x == null))
                    {
                        // One missing certificate aborts the whole chain. The catch below then
                        // removes the keys of every certificate id, so no stale chained key
                        // remains.
                        throw new Exception("Unable to find one of the certificate");
                    }

                    var chainEncryption = new ChainEncryption(256);

                    // Certificates are chained in ascending Name order.
                    // GetEncryptionKeyInformation lists thumbprints in the same Name order, and
                    // the two orders must stay identical.
                    var encryptedKey = chainEncryption.Encrypt(key, certificates.OrderBy(x => x.Name).ToList(), !allowOlderClientsToDecrypt);

                    EncryptionKeyInfo encryptionInfo = new EncryptionKeyInfo(encryptedKey, chainEncryption.DecryptionKeys, !allowOlderClientsToDecrypt);

                    // All certificate ids share the same EncryptionKeyInfo instance.
                    certificateIds.ForEach(x => { encryptionCollection.Keys[x] = encryptionInfo; });
                }
                catch (Exception ex)
                {
                    m_logger.Warning?.Trace(ex, "Error while encrypting the key");
                    certificateIds.ForEach(x => { encryptionCollection.Keys.Remove(x); });
                }
            }
            else
            {
                foreach (var id in certificateIds)
                {
                    if (m_certificates.TryGetValue(id, out var certificate))
                    {
                        try
                        {
                            // The flag passed on is the inverse of allowOlderClientsToDecrypt.
                            encryptionCollection.Keys[id] = new EncryptionKeyInfo(certificate.Encrypt(key, !allowOlderClientsToDecrypt), !allowOlderClientsToDecrypt);
                        }
                        catch (Exception ex)
                        {
                            // On failure the previous key for this certificate is removed, so
                            // GetEncryptedKey returns null for it rather than an older key.
                            encryptionCollection.Keys.Remove(id);
                            m_logger.Warning?.Trace(ex, $"Error encrypting key for encoder {encryptionCollection.EncoderGuid} using certificate with " +
                                                     $"Thumbprint: {certificate.Thumbprint} Issuer: {certificate.RealCertificate?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true)} Issued to: {certificate.RealCertificate?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)} " +
                                                     $"ID: {id}");
                        }
                    }
                    else
                    {
                        // A certificate that failed to load in UpdateCertificates ends up here,
                        // and its key is dropped.
                        encryptionCollection.Keys.Remove(id);
                        m_logger.Warning?.Trace($"Cannot find certificate {id}");
                    }
                }
            }
        }

        /// <summary>
        /// Generate a new key for the given encoder
        /// </summary>
        /// <param name="encoderId">Encoder that will get the new key</param>
        /// <param name="encryptionCollection">ArchiverCollection where the encoder is situated.</param>
        /// <param name="key">New key</param>
        /// <param name="mki">New mki</param>
        /// <returns>True if successfully generated, else false.</returns>
        private bool GenerateKeyForEncoder(Guid encoderId, EncryptionKeyEncoderCollection encryptionCollection, out byte[] key, out uint mki)
        {
            key = null;
            mki = 0;

            ValidateWriteLockHeld();

            // With no collection entries, or only entries without encryption, no key is generated
            // and the MKI is left unchanged.
            if (encryptionCollection.EncryptionTypePerCollection.Count == 0 ||
                encryptionCollection.EncryptionTypePerCollection.Values.All(x => !x.IsAnyEncryptionEnabled()))
            {
                m_logger.Info?.Trace($"Encryption type set to none for {encoderId}");
                return false;
            }

            if (GenerateSrtpKey(out key))
            {
                // The MKI advances only when a key was generated, so each new key gets the next
                // identifier; for example, 4 becomes 5.
                mki = ++encryptionCollection.Mki;
                return true;
            }

            m_logger.Warning?.Trace(new TraceEntry("Error generating key for encoder {0}", encoderId)
            { DetailedMessage = encryptionCollection.EncryptionTypePerCollection.ToString() });

            return false;
        }

        /// <summary>
        /// Generate SRTP master Key.
        /// </summary>
        /// <param name="key">Output key</param>
        /// <returns>True if a success, else false.</returns>
        private bool GenerateSrtpKey(out byte[] key)
        {
            var generatingKeySucceeded = false;
            key = null;
            // Only read access is required here, although callers hold the write lock.
            ValidateReadLockHeld();
            try
            {
                // Key creation
                byte[] data = EncryptionKeyManager.GenerateKey(256, EncryptionKeyManager.EncryptionKeyManagerProviders.AesManaged);

                // A null result or an exception leaves key null and returns false. If the
                // generated data were shorter than 30 bytes, Take would return fewer bytes.
                if (data != null)
                {
                    // Retrieve Master key (30 bytes)
                    key = data.Take(30).ToArray();
                    generatingKeySucceeded = true;
                }
            }
            catch (Exception ex)
            {
                m_logger.Warning?.Trace(ex, "Error generating key");
            }

            return generatingKeySucceeded;
        }

        /// <summary>
        /// Returns the encrypted key and mki
        /// </summary>
        /// <param name="encoderCollection">Encoder associated with key</param>
        /// <param name="certificateId">Certificate used to encode the key</param>
        /// <returns>List of encrypted keys with certificate Id</returns>
        private EncryptionKeyInfo GetEncryptedKey(EncryptionKeyEncoderCollection encoderCollection, Guid certificateId)
        {
            EncryptionKeyInfo encryptionKey = null;

            ValidateReadLockHeld();

            var keys = encoderCollection.Keys;

            if (keys.ContainsKey(certificateId))
            {
                encryptionKey = keys[certificateId];
            }
            else
            {
                m_logger.Warning?.Trace($"Cannot find key for encoder {encoderCollection} using certificate with ID: {certificateId}");
            }

            return encryptionKey;
        }

        /// <summary>
        /// Create Get the encryption key encoder collection for a specified encoder.
        /// </summary>
        /// <param name="encoderGuid">encoder id</param>
        /// <returns>Encryption key encoder collection</returns>
        private EncryptionKeyEncoderCollection CreateOrGetEncryptionKeyEncoderCollection(Guid encoderGuid)
        {
            ValidateWriteLockHeld();

            // EncoderGuid is not set here; UpdateEncoderCollection assigns it once a collection
            // lists this encoder.
            if (!m_encryptionKeyEncoderCollection.TryGetValue(encoderGuid, out var encoderCollection))
            {
                encoderCollection = new EncryptionKeyEncoderCollection();
                m_encryptionKeyEncoderCollection[encoderGuid] = encoderCollection;

                m_logger.Debug?.Trace($"Adding key {encoderGuid} to the waiting list");
                m_discoveredWaitingForEncoderConfiguration.Add(encoderGuid);
            }

            return encoderCollection;
        }

        /// <summary>
        /// Get the encryption key encoder collection for a specified encoder.
        /// </summary>
        /// <param name="encoderId">encoder id</param>
        /// <returns>Encryption key encoder collection</returns>
        private EncryptionKeyEncoderCollection GetEncryptionKeyEncoderCollection(Guid encoderId)
        {
            EncryptionKeyEncoderCollection encryptionKeyEncoder = null;
            ValidateReadLockHeld();

            if (!m_encryptionKeyEncoderCollection.TryGetValue(encoderId, out encryptionKeyEncoder))
            {
                m_logger.Debug?.Trace($"Unable to find the encoder collection for the specified encoder. EncoderId: {encoderId}");
            }

            return encryptionKeyEncoder;
        }

        /// <summary>
        /// Get the encryption key for the encoder. This method first try to get the collection by the encoder guid,
        /// when not found, try by the collection guid
        /// </summary>
        /// <param name="collectionId"></param>
        /// <param name="elementaryId"></param>
        /// <returns>Encryption collection</returns>
        private EncryptionKeyEncoderCollection GetEncryptionKeyEncoderCollection(Guid collectionId, Guid elementaryId)
        {
            ValidateReadLockHeld();

            // The elementary id is tried first and the collection id second. Unlike the single-id
            // overload, this one throws when neither is found.
            if (!m_encryptionKeyEncoderCollection.TryGetValue(elementaryId, out var encryptionKeyEncoder) && !m_encryptionKeyEncoderCollection.TryGetValue(collectionId, out encryptionKeyEncoder))
            {
                m_logger.Warning?.Trace($"Unable to find the encoder collection for the specified encoder. CollectionId: {collectionId} ElementaryId: {elementaryId}");

                throw new Exception($"Unable to find the encoder collection for the specified encoder. CollectionId: {collectionId} ElementaryId: {elementaryId}");
            }

            return encryptionKeyEncoder;
        }

        /// <summary>
        /// Get the expiration time for an encoder based on collections
        /// </summary>
        /// <param name="encoderId">Encoder associated with a set of collections</param>
        /// <returns>Lowest update time based on collection</returns>
        private DateTime GetExpirationTime(Guid encoderId)
        {
            var collections = GetCollectionsWithEncoder(encoderId);

            ValidateReadLockHeld();

            // DateTime.MaxValue stays as the result when no collection containing the encoder has
            // encryption enabled. UpdateExpirationTime treats that value as not found.
            var expirationTime = DateTime.MaxValue;

            foreach (var collection in collections.Where(collection => collection.EncryptionType.IsAnyEncryptionEnabled()))
            {
                // The shortest frequency wins. For example, collections at 3600 s and 600 s give
                // now plus 600 s.
                var eTime = TimeEx.UtcNow + TimeSpan.FromSeconds(collection.EncryptionKeyChangeFrequency);

                if (eTime < expirationTime)
                {
                    expirationTime = eTime;
                }
            }

            return expirationTime;
        }

        /// <summary>
        /// Returns the expired encoder
        /// </summary>
        /// <returns>List of expired encoders</returns>
        private List<EncryptionKeyEncoderCollection> GetExpiredEncoders()
        {
            ValidateReadLockHeld();

            var collectionList = new List<EncryptionKeyEncoderCollection>();

            var list = m_archiverCollection.Values.Where(collection => collection.EncryptionType.IsAnyEncryptionEnabled());

            foreach (var collection in list)
            {
                // Encoders without an encoder collection are skipped. Distinct is needed because
                // an encoder listed by several collections yields the same encoder collection
                // several times.
                foreach (var encoderCollection in collection.Encoders.Select(GetEncryptionKeyEncoderCollection)
                                                           .Where(x => x != null && IsExpired(x)))
                {
                    collectionList.Add(encoderCollection);
                }
            }

            return collectionList.Distinct().ToList();
        }

        /// <summary>
        /// Returns the master key identifier of the encoder.
        /// </summary>
        /// <param name="encoderCollection">Encoder</param>
        /// <returns>Master key identifier</returns>
        private uint GetMki(EncryptionKeyEncoderCollection encoderCollection)
        {
            ValidateReadLockHeld();

            uint mki;

            if (encoderCollection.IsMkiSet)
            {
                mki = encoderCollection.Mki;
            }
            else
            {
                m_logger.Warning?.Trace($"Could not find mki for encoder {encoderCollection.EncoderGuid}");
                throw new Exception("MKI not found");
            }

            return mki;
        }

        /// <summary>
        /// Return the roc
        /// </summary>
        /// <param name="encoderCollection"></param>
        /// <returns></returns>
        private List<Roc> GetRoc(EncryptionKeyEncoderCollection encoderCollection)
        {
            var rocValues = new List<Roc>();

            ValidateReadLockHeld();

            foreach (StreamUsage streamType in Enum.GetValues(typeof(StreamUsage)).Cast<StreamUsage>())
            {
                // When StreamUsages is non-empty it must contain every StreamUsage value, because
                // the indexer throws for a missing one. When it is empty, the encoder's own guid
                // is the stream, as set by HandleDiscoveredEncoders.
                var stream = encoderCollection.StreamUsages.Any() ? encoderCollection.StreamUsages[streamType] : encoderCollection.EncoderGuid;

                if (encoderCollection.StreamRoc.TryGetValue(stream, out var value))
                {
                    rocValues.Add(new Roc(streamType, value.RocValue, value.RocRef));
                }
                else
                {
                    // A stream with no ROC reported through UpdateEncryptionKeyRoc is sent with
                    // ROC 0 and reference 0.
                    rocValues.Add(new Roc(streamType, 0, 0));
                }
            }

            return rocValues;
        }

        /// <summary>
        /// Trigger encryption collection updated events
        /// </summary>
        /// <param name="collection">Collection id</param>
        /// <param name="encoders">List of encoders added/removed</param>
        /// <param name="type">encryption type</param>
        private void InvokeCollectionUpdated(Guid collection, List<Guid> encoders, Lantedor.VideoSurveillance.Common.Enumerations.EncryptionType type)
        {
            // Handlers run synchronously on the caller's thread, while the caller holds the lock.
            EncryptionCollectionUpdated?.Invoke(this, new EncryptionCollectionUpdatedEventArgs(collection, encoders, type));
        }

        /// <summary>
        /// Invoke encryption master key updated event.
        /// </summary>
        /// <param name="collection">Archiver collection id</param>
        /// <param name="encoder">Encoder id associated with the key</param>
        /// <param name="keyId">Encreyption key id</param>
        /// <param name="keyValue">encryption key</param>
        private void InvokeEncryptionMasterKeyUpdated(Guid collection, Guid encoder, uint keyId, byte[] keyValue)
        {
            EncryptionMasterKeyUpdated?.Invoke(this, new EncryptionMasterKeyUpdatedEventArgs(collection, encoder, keyId, keyValue));
        }

        /// <summary>
        /// Returns true if the keys of the encoder have expired. An unset expiration time counts as expired.
        /// </summary>
        /// <param name="encoderCollection">Encoder to know the next expiration time</param>
        /// <returns>True if the keys have expired, else false.</returns>
        private bool IsExpired(EncryptionKeyEncoderCollection encoderCollection)
        {
            ValidateReadLockHeld();

            var now = TimeEx.UtcNow;

            var nextExpiration = encoderCollection.NextExpirationTime;

            if (nextExpiration > DateTime.MinValue)
            {
                // Keys count as expired one second before NextExpirationTime. For example, with
                // NextExpirationTime at 12:00:00, a tick at 11:59:59.5 is later than 11:59:59 and
                // renews the key.
                var preNow = nextExpiration.AddSeconds(-1);

                return now > preNow;
            }

            // DateTime.MinValue means the expiration was never set or was forced by
            // UpdateExpirationTime, and it is always treated as expired.
            return true;
        }

        /// <summary>
        /// Remove unused encoders from the encoder
        /// </summary>
        private void RemoveUnusedEncoders()
        {
            var encoderGuids = new List<Guid>();

            ValidateWriteLockHeld();

            foreach (var key in m_encryptionKeyEncoderCollection.Keys)
            {
                // Any collection counts, including ones without encryption.
                if (!GetCollectionsWithEncoder(key, false).Any())
                {
                    encoderGuids.Add(key);
                }
            }

            if (!encoderGuids.IsNullOrEmpty())
            {
                RemoveEncoders(encoderGuids);
            }
        }

        /// <summary>
        /// Remove encoders from the list
        /// </summary>
        /// <param name="encodersToRemove">Encoders to remove from the collection</param>
        private void RemoveEncoders(List<Guid> encodersToRemove)
        {
            ValidateWriteLockHeld();

            foreach (var encoderId in encodersToRemove)
            {
                // Encoders on the waiting list are kept even when no collection lists them yet.
                if (!m_discoveredWaitingForEncoderConfiguration.Contains(encoderId))
                {
                    m_logger.Info?.Trace($"Found unused encoder {encoderId} removing all keys");
                    m_encryptionKeyEncoderCollection.Remove(encoderId);
                }
                else
                {
                    m_logger.Debug?.Trace($"Key {encoderId} exist in the waiting list, do nothing");
                }
            }
        }

        /// <summary>
        /// Reset encoder keys
        /// </summary>
        private void ResetKeysForEncoders(List<EncryptionKeyEncoderCollection> encryptionKeyCollection)
        {
            ValidateWriteLockHeld();

            foreach (var encoderCollection in encryptionKeyCollection)
            {
                m_logger.Info?.Trace($"Clearing all keys for encoder {encoderCollection.EncoderGuid}");

                // Keys are cleared and IsMkiSet is reset before regeneration. If generation then
                // fails, the encoder keeps no keys, and GetEncryptionKeyInformation throws for it
                // until a later tick succeeds.
                encoderCollection.Keys.Clear();
                encoderCollection.IsMkiSet = false;
            }
        }

        /// <summary>
        /// Update all certificate for all collections
        /// </summary>
        /// <param name="collections"></param>
        private void UpdateCertificates(IEnumerable<ArchiverCollection> collections)
        {
            ValidateWriteLockHeld();

            foreach (var collection in collections)
            {
                foreach (var certificate in collection.EncryptionCertificates.Where(certificate => !m_certificates.ContainsKey(certificate.Id)))
                {
                    try
                    {
                        m_logger.Info?.Trace($"Loading certificate {certificate.Id} from collection {collection.Guid}");
                        // Certificate data is stored as text and converted to UTF-8 bytes before
                        // loading. A failed load leaves the id absent, so it is retried at the
                        // next registration.
                        m_certificates[certificate.Id] = new EncryptionOnlyCertificate(CertificateManager.LoadFromByteArray(Encoding.UTF8.GetBytes(certificate.CertificateData)));
                    }
                    catch (Exception ex)
                    {
                        m_logger.Warning?.Trace(ex, $"Error loading certificate with id {certificate.Id} data from collection {collection.Guid}");
                    }
                }
            }
        }

        /// <summary>
        /// Update the collection and install the collections into the EncryptionKeyEncoderCollection.
        /// </summary>
        /// <param name="collections"></param>
        private void UpdateCollection(IEnumerable<ArchiverCollection> collections)
        {
            ValidateWriteLockHeld();

            foreach (var collection in collections)
            {
                // The previous value is captured before replacement so that encoder and
                // certificate changes can be compared.
                m_archiverCollection.TryGetValue(collection.Guid, out var outCollection);

                m_archiverCollection[collection.Guid] = collection;
                UpdateEncoderCollection(collection, outCollection);

                // The update event is raised for every collection passed in, whether or not it
                // changed.
                InvokeCollectionUpdated(collection.Guid, collection.Encoders, collection.EncryptionType.ToCommonEncryptionType());

                // Keys are rescheduled when certificates were added, when certificates were
                // removed under chain encryption, or when the change frequency changed. This
                // branch only runs for a collection that was already registered.
                if (outCollection != null &&
                    (collection.EncryptionCertificates.Except(outCollection.EncryptionCertificates).Any() ||
                     collection.UseChainEncryption && outCollection.EncryptionCertificates.Except(collection.EncryptionCertificates).Any()
                     || outCollection.EncryptionKeyChangeFrequency != collection.EncryptionKeyChangeFrequency))
                {
                    m_logger.Info?.Trace($"Updating expiration time for collection {collection.Guid}. Setting frequency to {collection.EncryptionKeyChangeFrequency} seconds");

                    foreach (var encryptionCollection in
                        collection.Encoders.Select(GetEncryptionKeyEncoderCollection).Where(x => x != null))
                    {
                        // Only certificate changes force immediate expiry, because the key must be
                        // re-encrypted for the new set. A frequency change alone keeps the current
                        // key and reschedules it.
                        UpdateExpirationTime(encryptionCollection,
                            collection.EncryptionCertificates.Except(outCollection.EncryptionCertificates)
                                .Any() || collection.UseChainEncryption &&
                            outCollection.EncryptionCertificates.Except(collection.EncryptionCertificates).Any());
                    }
                }
            }
        }

        /// <summary>
        /// Update the encryption key encoder collection and update the streams/streamUsages.
        /// </summary>
        /// <param name="collection">New collection values</param>
        /// <param name="oldCollection">Old collection values</param>
        private void UpdateEncoderCollection(ArchiverCollection collection, ArchiverCollection oldCollection)
        {
            ValidateWriteLockHeld();

            if (oldCollection != null)
            {
                // Encoders dropped from the collection lose that collection's encryption type.
                // When none remain enabled, GenerateKeyForEncoder stops producing keys for them.
                foreach (var encoder in oldCollection.Encoders.Except(collection.Encoders))
                {
                    GetEncryptionKeyEncoderCollection(encoder)?.EncryptionTypePerCollection.Remove(collection.Guid);
                }
            }

            foreach (var encoder in collection.Encoders)
            {
                var encoderCollection = GetEncryptionKeyEncoderCollection(encoder);

                if (encoderCollection != null)
                {
                    //Update streams
                    //For each stream, the streamId and the streamUsage is registered
                    if (encoder == collection.VideoEncoderDevice)
                    {
                        encoderCollection.Streams.Clear();
                        encoderCollection.Streams.AddRange(collection.VideoEncoderUsages.Select(x => x.StreamId).Distinct());
                        encoderCollection.StreamUsages = collection.VideoEncoderUsages.ToDictionary(x => x.Usage, y => y.StreamId);
                        // Setting the expiration to now makes IsExpired true at once (now is later
                        // than now minus 1 s). The next timer tick therefore regenerates the key
                        // for the video encoder device.
                        encoderCollection.NextExpirationTime = TimeEx.UtcNow;
                    }
                    else if (!encoderCollection.Streams.Contains(encoder))
                    {
                        encoderCollection.Streams.Add(encoder);
                    }

                    // EncoderGuid is assigned only here. Encoder collections created by discovery
                    // keep the default value until a collection lists them. Until then their
                    // EncryptionTypePerCollection is empty, so no key is generated for them.
                    encoderCollection.EncoderGuid = encoder;

                    if (encoderCollection.EncryptionTypePerCollection.ContainsKey(collection.Guid))
                    {
                        //Update encryption type if needed.
                        encoderCollection.EncryptionTypePerCollection[collection.Guid] =
                            collection.EncryptionType;
                    }
                    else
                    {
                        encoderCollection.EncryptionTypePerCollection.Add(collection.Guid,
                            collection.EncryptionType);
                    }
                }
            }
        }

        /// <summary>
        /// Update the expiration time of an encoder
        /// </summary>
        /// <param name="encryptionCollection">Collection to update</param>
        /// <param name="expireNow">True to expire the certificate, else false</param>
        private void UpdateExpirationTime(EncryptionKeyEncoderCollection encryptionCollection, bool expireNow)
        {
            var expirationTime = GetExpirationTime(encryptionCollection.EncoderGuid);

            // Without an encryption-enabled collection, the expiration time is left as it was.
            if (expirationTime != DateTime.MaxValue)
            {
                ValidateWriteLockHeld();
                // When no MKI has been set yet, or expireNow is true, the time is set to
                // DateTime.MinValue so the next tick treats the encoder as expired. Otherwise the
                // shortest collection frequency from GetExpirationTime is used.
                encryptionCollection.NextExpirationTime = encryptionCollection.IsMkiSet && !expireNow ? expirationTime : DateTime.MinValue;
                m_logger.Info?.Trace($"Keys for encoder {encryptionCollection.EncoderGuid} expiring at {expirationTime}");
            }
            else
            {
                m_logger.Warning?.Trace($"Unable to calculate next expiration time for encoder {encryptionCollection.EncoderGuid}. This Encoder is not found in any collections");
            }
        }

        /// <summary>
        /// Update multiple keys at once
        /// </summary>
        /// <param name="encryptionCollection"></param>
        private void UpdateKeys(List<EncryptionKeyEncoderCollection> encryptionCollection)
        {
            ValidateWriteLockHeld();

            foreach (var encoderCollection in encryptionCollection)
            {
                if (GenerateKeyForEncoder(encoderCollection.EncoderGuid, encoderCollection, out var key, out var mki))
                {
                    m_logger.Debug?.Trace($"Key successfully generated for encoder {encoderCollection.EncoderGuid} using mki {mki}");
                    //Foreach encoder, update the encryption collection

                    foreach (var archiverCollection in GetCollectionsWithEncoder(encoderCollection.EncoderGuid))
                    {
                        // The same key and MKI are encrypted separately for each collection's
                        // certificates.
                        UpdateKeys(archiverCollection, encoderCollection, key, mki);
                    }

                    // The next expiration is scheduled only after the keys are saved, and only
                    // when generation succeeded.
                    UpdateExpirationTime(encoderCollection, false);
                }
            }
        }

        /// <summary>
        /// Update the collection with the key.
        /// </summary>
        private void UpdateKeys()
        {
            ValidateWriteLockHeld();

            var encoderIds = GetExpiredEncoders();

            m_logger.Info?.Trace($"Found {encoderIds.Count} expired encoders");
            // Only expired encoders are cleared and regenerated on each tick.
            ResetKeysForEncoders(encoderIds);
            UpdateKeys(encoderIds);
        }

        /// <summary>
        /// Update the keys for a single encoder
        /// </summary>
        /// <param name="archiverCollection">Collection that contains the encoder</param>
        /// <param name="encryptionCollection">Encoder to update the key for</param>
        /// <param name="key">New key value</param>
        /// <param name="mki">New mki</param>
        private void UpdateKeys(ArchiverCollection archiverCollection, EncryptionKeyEncoderCollection encryptionCollection, byte[] key, uint mki)
        {
            m_logger.Info?.Trace($"Key expired for encoder {encryptionCollection.EncoderGuid} from collection {archiverCollection.Guid}, updating keys");

            ValidateWriteLockHeld();

            EncryptAndSaveKey(archiverCollection.EncryptionCertificates.Select(x => x.Id).ToList(),
                              key, encryptionCollection, archiverCollection.UseChainEncryption, archiverCollection.AllowOlderClientsToDecrypt);

            foreach (var stream in encryptionCollection.Streams)
            {
                // One event is raised per stream id rather than per encoder, each carrying the
                // clear key and the MKI.
                InvokeEncryptionMasterKeyUpdated(archiverCollection.Guid, stream, mki, key);
            }
        }

        /// <summary>
        /// Validate that used is read in a read lock
        /// </summary>
        private void ValidateReadLockHeld()
        {
            // An upgradeable or write lock also satisfies read access.
            if (!m_readWriteLock.IsReadLockHeld && !m_readWriteLock.IsUpgradeableReadLockHeld && !m_readWriteLock.IsWriteLockHeld)
            {
                throw new InvalidOperationException("Thread safe read access needed.");
            }
        }

        /// <summary>
        /// Validate that used is read write in a write lock.
        /// </summary>
        private void ValidateWriteLockHeld()
        {
            if (!m_readWriteLock.IsWriteLockHeld)
            {
                throw new InvalidOperationException("Thread safe write access needed.");
            }
        }
    }
}
