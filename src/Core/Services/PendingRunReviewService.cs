/*
 * Keeps a static, lock-guarded registry of pending run reviews keyed by review ID, each holding a
 * document ID, the registered snapshot IDs and, once finalized, a hash of the serialized document.
 * RegisterSnapshot creates or extends an entry, FinalizeReview stores the fingerprint, and
 * GetReviewState recomputes it to tell whether the document still matches what was reviewed.
 * Callers receive only PendingRunReviewInfo copies, never the stored entries.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Raven.Core.Services
{
    public sealed class PendingRunReviewInfo
    {
        public string ReviewId { get; set; } = string.Empty;
        public Guid DocumentId { get; set; }
        public string? BaseSnapshotId { get; set; }
        public List<string> SnapshotIds { get; set; } = new List<string>();
        public string? Fingerprint { get; set; }
    }

    public sealed class PendingRunReviewQuery
    {
        public bool Exists { get; set; }
        public PendingRunReviewInfo? Review { get; set; }
        /// <summary>
        /// Null when no fingerprint is stored; otherwise true only if the same document is present
        /// and hashes identically.
        /// </summary>
        public bool? FingerprintMatchesCurrent { get; set; }
    }

    public static class PendingRunReviewService
    {
        /// <summary>
        /// Guards every read and write of _reviews, since the registry is shared by all callers.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, PendingRunReviewEntry> _reviews =
            new Dictionary<string, PendingRunReviewEntry>(StringComparer.Ordinal);

        public static bool HasActiveReviews
        {
            get
            {
                lock (_lock)
                {
                    return _reviews.Count > 0;
                }
            }
        }

        public static PendingRunReviewInfo RegisterSnapshot(
            string reviewId,
            GH_Document document,
            string snapshotId)
        {
            if (string.IsNullOrWhiteSpace(reviewId))
                throw new ArgumentException("Review ID cannot be null or empty.", nameof(reviewId));
            if (string.IsNullOrWhiteSpace(snapshotId))
                throw new ArgumentException("Snapshot ID cannot be null or empty.", nameof(snapshotId));

            lock (_lock)
            {
                // The first registration for an ID creates the entry and makes that snapshot its
                // base; a null document leaves DocumentId as Guid.Empty until a later call
                // supplies one.
                if (!_reviews.TryGetValue(reviewId, out var review))
                {
                    review = new PendingRunReviewEntry
                    {
                        ReviewId = reviewId,
                        DocumentId = document?.DocumentID ?? Guid.Empty,
                        BaseSnapshotId = snapshotId
                    };
                    _reviews[reviewId] = review;
                }

                if (document != null)
                {
                    review.DocumentId = document.DocumentID;
                }

                if (string.IsNullOrWhiteSpace(review.BaseSnapshotId))
                {
                    review.BaseSnapshotId = snapshotId;
                }

                // Snapshot IDs keep first-registered order and ordinal duplicates are ignored, so
                // registering "a", "b", "a" stores ["a","b"].
                if (!review.SnapshotIds.Any(id => string.Equals(id, snapshotId, StringComparison.Ordinal)))
                {
                    review.SnapshotIds.Add(snapshotId);
                }

                return Clone(review);
            }
        }

        public static PendingRunReviewInfo? FinalizeReview(string reviewId, GH_Document document)
        {
            if (string.IsNullOrWhiteSpace(reviewId))
                return null;

            // The document is serialized and hashed outside the lock, so other callers are not
            // held up. A null document or failed serialization stores a null fingerprint, and an
            // unknown review ID returns null without storing anything.
            var fingerprint = ComputeDocumentFingerprint(document);

            lock (_lock)
            {
                if (!_reviews.TryGetValue(reviewId, out var review))
                    return null;

                if (document != null)
                {
                    review.DocumentId = document.DocumentID;
                }
                review.Fingerprint = fingerprint;
                return Clone(review);
            }
        }

        public static PendingRunReviewQuery GetReviewState(string reviewId, GH_Document document)
        {
            if (string.IsNullOrWhiteSpace(reviewId))
            {
                return new PendingRunReviewQuery { Exists = false };
            }

            PendingRunReviewInfo? review;
            lock (_lock)
            {
                if (!_reviews.TryGetValue(reviewId, out var entry))
                {
                    return new PendingRunReviewQuery { Exists = false };
                }

                review = Clone(entry);
            }

            // Stays null until a fingerprint is stored; a missing document, an empty stored
            // document ID or a different document ID each give false regardless of the hash.
            bool? fingerprintMatches = null;
            if (!string.IsNullOrWhiteSpace(review.Fingerprint))
            {
                var currentFingerprint = ComputeDocumentFingerprint(document);
                fingerprintMatches = document != null
                    && review.DocumentId != Guid.Empty
                    && review.DocumentId == document.DocumentID
                    && string.Equals(currentFingerprint, review.Fingerprint, StringComparison.Ordinal);
            }

            return new PendingRunReviewQuery
            {
                Exists = true,
                Review = review,
                FingerprintMatchesCurrent = fingerprintMatches
            };
        }

        public static bool ClearReview(string reviewId)
        {
            if (string.IsNullOrWhiteSpace(reviewId))
                return false;

            lock (_lock)
            {
                return _reviews.Remove(reviewId);
            }
        }

        public static void ClearAll()
        {
            lock (_lock)
            {
                _reviews.Clear();
            }
        }

        /// <summary>
        /// SnapshotIds is copied into a new list so the returned info shares nothing mutable with
        /// the stored entry.
        /// </summary>
        private static PendingRunReviewInfo Clone(PendingRunReviewEntry entry)
        {
            return new PendingRunReviewInfo
            {
                ReviewId = entry.ReviewId,
                DocumentId = entry.DocumentId,
                BaseSnapshotId = entry.BaseSnapshotId,
                SnapshotIds = entry.SnapshotIds.ToList(),
                Fingerprint = entry.Fingerprint
            };
        }

        /// <summary>
        /// The document goes into a GH_Archive under a "Definition" chunk, is serialized to binary
        /// and hashed with SHA-256, giving a 64-character lowercase hex string.
        /// </summary>
        private static string? ComputeDocumentFingerprint(GH_Document? document)
        {
            if (document == null)
            {
                return null;
            }

            var archive = new GH_Archive();
            if (!archive.AppendObject(document, "Definition"))
            {
                return null;
            }

            var bytes = archive.Serialize_Binary();
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(bytes);
            var hex = BitConverter.ToString(hash).Replace("-", string.Empty);
            return hex.ToLowerInvariant();
        }

        /// <summary>
        /// ReviewId is fixed at creation, and SnapshotIds can only be appended to, never replaced.
        /// </summary>
        private sealed class PendingRunReviewEntry
        {
            public string ReviewId { get; init; } = string.Empty;
            public Guid DocumentId { get; set; }
            public string? BaseSnapshotId { get; set; }
            public List<string> SnapshotIds { get; } = new List<string>();
            public string? Fingerprint { get; set; }
        }
    }
}
