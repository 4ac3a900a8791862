/*
 * Wraps an encrypted LiteDB file that stores license activation requests, which are unique by
 * serial number. Open must run first: adding and deleting throw InvalidOperationException without
 * a database, while reading returns an empty list and clearing does nothing. Adding is an upsert
 * keyed on the serial number. Dispose closes the file and releases the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// The private constructor means Instance is the only object, so every caller shares one
    /// database handle.
    /// </summary>
    public sealed class LicenseActivationRequestDatabaseHandler : IDisposable
    {
        private const string LicenseActivationRequestCollectionName = "LicenseActivationRequests";
        /// <summary>
        /// Null until Open runs and again after Dispose; the member methods check it before use.
        /// </summary>
        private LiteDatabase? _database;
        private LicenseActivationRequestDatabaseHandler()
        {
        }

        #region Singleton
        /// <summary>
        /// Gets the instance of this class.
        /// </summary>
        public static LicenseActivationRequestDatabaseHandler Instance { get; } = new LicenseActivationRequestDatabaseHandler();
        #endregion // Singleton

        /// <summary>
        /// Opens a database and runs migrations.
        /// </summary>
        /// <param name="filePath">The path of the database file.</param>
        /// <param name="password">The encryption key to use when encrypting the database.</param>
        public void Open(string filePath, string password)
        {
            // Calling Open again closes the previous file before the new one is opened.
            _database?.Dispose();
            // Flush=true makes LiteDB write changes through to the file, and Upgrade=true lets it
            // open files in an older format.
            _database = new LiteDatabase($"Filename={filePath}; Flush=true; Upgrade=true; Password={password}");
            // Runs after every open so that both indexes exist before any lookup by serial number.
            InitializeCollection();
        }

        /// <summary>
        /// Returns all LicenseActivationRequests in the database.
        /// </summary>
        /// <returns>The LicenseActivationRequest items.</returns>
        public List<LicenseActivationRequest> GetLicenseActivationRequests()
        {
            var result = _database?.GetCollection<LicenseActivationRequest>(LicenseActivationRequestCollectionName)
                .FindAll().ToList();

            // Returns a new list on each call, or an empty one when no database is open.
            return result ?? new List<LicenseActivationRequest>();
        }

        /// <summary>
        /// Adds a new LicenseActivationRequest to the database.
        /// </summary>
        public int AddLicenseActivationRequest(string name, string serialNumber)
        {
            var col = _database?.GetCollection<LicenseActivationRequest>(LicenseActivationRequestCollectionName);
            if (col == null)
            {
                throw new InvalidOperationException($"Unable to add item to collection {LicenseActivationRequestCollectionName}. Please verify that the database is initialized.");
            }

            // The unique index on SerialNumber means at most one item can match.
            var requestItem = col.FindOne(x => x.SerialNumber == serialNumber);
            if (requestItem != null)
            {
                // For example, Add("A", "X") followed by Add("B", "X") keeps one record named B
                // and returns the same Id both times.
                requestItem.Name = name;
                col.Update(requestItem);

                return requestItem.Id;
            }

            var input = new LicenseActivationRequest
            {
                Name = name,
                SerialNumber = serialNumber,
            };
            var result = col.Insert(input);

            return (int)result;
        }

        /// <summary>
        /// Deletes a LicenseActivationRequest from the database.
        /// </summary>
        public void DeleteLicenseActivationRequest(LicenseActivationRequest activationRequest)
        {
            var col = _database?.GetCollection<LicenseActivationRequest>(LicenseActivationRequestCollectionName);
            if (col == null)
            {
                throw new InvalidOperationException($"Unable to delete item from collection {LicenseActivationRequestCollectionName}. Please verify that the database is initialized.");
            }

            // Only the Id of the argument is used; its other fields are ignored.
            col.Delete(activationRequest.Id);
        }

        /// <summary>
        /// Deletes a LicenseActivationRequest from the database.
        /// </summary>
        public void DeleteLicenseActivationRequest(string serialNumber)
        {
            var col = _database?.GetCollection<LicenseActivationRequest>(LicenseActivationRequestCollectionName);
            if (col == null)
            {
                throw new InvalidOperationException($"Unable to delete item from collection {LicenseActivationRequestCollectionName}. Please verify that the database is initialized.");
            }

            var requestItem = col.FindOne(x => x.SerialNumber == serialNumber);
            // A serial number that is not stored is a silent no-op, unlike a missing database.
            if (requestItem is null)
            {
                return;
            }

            col.Delete(requestItem.Id);
        }

        /// <summary>
        /// Clears the LicenseActivationRequests from the database.
        /// </summary>
        public void ClearLicenseActivationRequests()
        {
            var col = _database?.GetCollection<LicenseActivationRequest>(LicenseActivationRequestCollectionName);
            // Unlike add and delete, this does nothing when no database is open.
            col?.DeleteAll();
        }

        private void InitializeCollection()
        {
            // The null-forgiving operator holds because Open assigns _database just before the
            // only call to this method.
            var collection = _database!.GetCollection<LicenseActivationRequest>(LicenseActivationRequestCollectionName);

            collection.EnsureIndex(x => x.Id, true);
            // A unique index makes a second Insert with the same serial throw, which is why
            // AddLicenseActivationRequest looks up the serial before inserting.
            collection.EnsureIndex(x => x.SerialNumber, true);
        }

        private bool isDisposed;

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // A second Dispose returns here, so the handle is not disposed twice.
            if (isDisposed)
            {
                return;
            }

            if (disposing)
            {
                _database?.Dispose();
                _database = null;
            }

            isDisposed = true;
        }
    }
}
