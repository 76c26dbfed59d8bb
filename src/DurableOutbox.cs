/*
 * Keeps a bounded first-in-first-out queue of outgoing requests, each an endpoint and JSON body
 * under a receipt id, in one JSON file so they outlast the process. Callers derive ids with
 * StableReceiptId, add records with EnqueueAsync and drain them with FlushAsync through a
 * caller-supplied sender. Every operation takes one shared semaphore and reloads the whole file,
 * and every change is rewritten through a temporary file.
 */
namespace AuraVS
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// FIFO receipt carrier.
    internal sealed class DurableOutbox
    {
        /// <summary>
        /// Enqueue refuses new ids once this many are waiting; re-adding an existing id still
        /// succeeds.
        /// </summary>
        private const int MaxRecords = 256;
        private readonly string _storagePath;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        internal DurableOutbox(string storagePath)
        {
            if (String.IsNullOrWhiteSpace(storagePath))
                throw new ArgumentException("A durable outbox path is required.", nameof(storagePath));
            _storagePath = Path.GetFullPath(storagePath);
        }

        internal static string DefaultStoragePath()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Microsoft", "VisualStudio", "Syrolor", "durable-outbox-v1.json");
        }

        /// <summary>
        /// Builds prefix then "|length:value" per part, so ("ab","c") gives "p|2:ab|1:c" and
        /// ("a","bc") gives "p|1:a|2:bc", which hash differently; null parts count as empty.
        /// </summary>
        internal static string StableReceiptId(string prefix, params string[] identity)
        {
            var canonical = new StringBuilder(prefix ?? "");
            foreach (string part in identity ?? new string[0])
            {
                var value = part ?? "";
                canonical.Append('|').Append(value.Length).Append(':').Append(value);
            }
            using (var sha256 = SHA256.Create())
            {
                byte[] digest = sha256.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString()));
                // The 32-byte SHA-256 digest becomes 64 lowercase hex characters; a null prefix
                // hashes as empty but the id starts "receipt_".
                return (prefix ?? "receipt") + "_" + BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();
            }
        }

        internal async Task<bool> ContainsAsync(string receiptId, CancellationToken token)
        {
            // Awaiting before the try means a cancelled wait throws without reaching finally, so
            // it never releases a slot it did not take.
            await _gate.WaitAsync(token);
            try { return Load().Records.Any(record => String.Equals(record.ReceiptId, receiptId, StringComparison.Ordinal)); }
            finally { _gate.Release(); }
        }

        internal async Task EnqueueAsync(string receiptId, string endpoint, string bodyJson, CancellationToken token)
        {
            if (String.IsNullOrWhiteSpace(receiptId) || String.IsNullOrWhiteSpace(endpoint) || String.IsNullOrWhiteSpace(bodyJson))
                throw new InvalidOperationException("A complete durable receipt is required.");

            await _gate.WaitAsync(token);
            try
            {
                Store store = Load();
                Record existing = store.Records.FirstOrDefault(record => String.Equals(record.ReceiptId, receiptId, StringComparison.Ordinal));
                // Re-enqueuing the same id with identical endpoint and body is a no-op, which
                // makes retries idempotent; the same id with different content is rejected.
                if (existing != null)
                {
                    if (!String.Equals(existing.Endpoint, endpoint, StringComparison.Ordinal) ||
                        !String.Equals(existing.BodyJson, bodyJson, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("A durable receipt identity was reused for different content.");
                    }
                    return;
                }
                if (store.Records.Count >= MaxRecords)
                    throw new InvalidOperationException("The Visual Studio durable receipt outbox is full.");
                store.Records.Add(new Record { ReceiptId = receiptId, Endpoint = endpoint, BodyJson = bodyJson, CreatedUtc = DateTime.UtcNow.ToString("o") });
                Save(store);
            }
            finally { _gate.Release(); }
        }

        internal async Task FlushAsync(Func<string, string, CancellationToken, Task> sender, CancellationToken token, Action<string, Exception> onRejected = null)
        {
            if (sender == null) throw new ArgumentNullException(nameof(sender));
            await _gate.WaitAsync(token);
            try
            {
                Store store = Load();
                // Records go strictly from the head; each is removed only after the sender returns
                // or throws PermanentDeliveryRejectionException, which is reported through
                // onRejected and then dropped.
                while (store.Records.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    Record record = store.Records[0];
                    // Any other exception escapes, leaving this record first for the next flush.
                    // The gate is held here, so the sender must not call back into this outbox.
                    try { await sender(record.Endpoint, record.BodyJson, token); }
                    catch (PermanentDeliveryRejectionException error) { onRejected?.Invoke(record.ReceiptId, error); }
                    store.Records.RemoveAt(0);
                    // Saving after every removal means an interruption resends at most the record
                    // in flight, not ones already delivered.
                    Save(store);
                }
            }
            finally { _gate.Release(); }
        }

        internal async Task<int> CountAsync(CancellationToken token)
        {
            await _gate.WaitAsync(token);
            try { return Load().Records.Count; }
            finally { _gate.Release(); }
        }

        private Store Load()
        {
            // A missing file reads as an empty queue, so the first Save creates it.
            if (!File.Exists(_storagePath)) return new Store();
            using (var stream = new FileStream(_storagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var loaded = new DataContractJsonSerializer(typeof(Store)).ReadObject(stream) as Store;
                // DataContractJsonSerializer skips constructors and initializers, so a file
                // lacking "records" leaves Records null; that and any version other than 1 are
                // rejected.
                if (loaded == null || loaded.Version != 1 || loaded.Records == null)
                    throw new InvalidDataException("The durable receipt outbox is invalid.");
                return loaded;
            }
        }

        private void Save(Store store)
        {
            string directory = Path.GetDirectoryName(_storagePath);
            if (!String.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temporary = _storagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new DataContractJsonSerializer(typeof(Store)).WriteObject(stream, store);
                    // Flush(true) pushes the bytes to disk before the swap, so the store file
                    // holds either the old or the new full contents.
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, so the first write moves the
                // temporary file into place instead.
                if (File.Exists(_storagePath)) File.Replace(temporary, _storagePath, null);
                else File.Move(temporary, _storagePath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        [DataContract] private sealed class Store
        {
            [DataMember(Name = "version")] public int Version { get; set; } = 1;
            [DataMember(Name = "records")] public List<Record> Records { get; set; } = new List<Record>();
        }

        [DataContract] private sealed class Record
        {
            [DataMember(Name = "receipt_id")] public string ReceiptId { get; set; }
            [DataMember(Name = "endpoint")] public string Endpoint { get; set; }
            [DataMember(Name = "body_json")] public string BodyJson { get; set; }
            [DataMember(Name = "created_utc")] public string CreatedUtc { get; set; }
        }
    }
}
