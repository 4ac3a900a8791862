/*
 * Wraps one LiteDB database behind generic insert, upsert, update, delete and query helpers that
 * take a collection name. Open creates the database and must run before any other call. Until then
 * each helper hits a null database, catches the exception and returns false, an empty sequence,
 * null or default. Every helper catches any exception, logs its message when error logging is
 * enabled, and reports failure only through its return value, so callers must check it.
 */
using LiteDB;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public class LocalDatabase : IDisposable
    {
        /// <summary>
        /// Stays null until Open runs; Dispose releases it.
        /// </summary>
        private LiteDatabase _database;

        /// <summary>
        /// A second call replaces the reference, and Dispose releases only the newest database.
        /// </summary>
        public void Open(string connectionString)
        {
            _database = new LiteDatabase(connectionString);
        }

        /// <summary>
        /// Plain insert, not upsert: if a document with the same id already exists, LiteDB throws,
        /// and the method logs this and returns false.
        /// </summary>
        public bool InsertNewItemToDatabase<T>(T item, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>(collectionName);

                collection.Insert(item);
                return true;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Insert DB: {ex.Message}");
                }

                return false;
            }
        }


        /// <summary>
        /// Inserts when no document has the item's id and replaces the stored one otherwise, so
        /// repeated calls with the same id leave a single document.
        /// </summary>
        public bool Upsert<T>(T item, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>(collectionName);

                collection.Upsert(item);

                return true;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Upsert DB: {ex.Message}");
                }

                return false;
            }
        }

        /// <summary>
        /// Untyped form of Upsert for documents built as BsonDocument; the document's _id decides
        /// between insert and replace.
        /// </summary>
        public bool UpsertRawBson(BsonDocument item, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection(collectionName);

                collection.Upsert(item);

                return true;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Insert Raw Bson DB: {ex.Message}");
                }

                return false;
            }
        }

        public IEnumerable<T> FetchAllItems<T>(string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>(collectionName);

                // ToList runs the query inside the try, so read errors are logged and give an
                // empty list instead of reaching the caller.
                return collection.FindAll().ToList();
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error FindAll: {ex.Message}");
                }

                return [];
            }
        }

        /// <summary>
        /// Returns the first document whose field equals the value. It returns default (null for
        /// reference types) both when nothing matches and when the query fails, so the caller
        /// cannot tell these cases apart.
        /// </summary>
        public T FetchItemWhere<T>(string field, BsonValue isEqualTo, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>(collectionName);

                return collection.FindOne(Query.EQ(IdToLiteId(field), isEqualTo));
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, ex.Message);
                }

                return default;
            }
        }

        public IEnumerable<T> FetchItemsWhere<T>(string field, BsonValue isEqualTo, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>($"{collectionName}");

                // Skip 0 and limit int.MaxValue request every match.
                return collection.Find(Query.EQ(IdToLiteId(field), isEqualTo), 0, int.MaxValue);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, ex.Message);
                }

                return [];
            }
        }

        /// <summary>
        /// Query.Not matches documents whose field differs from the value; only the first of them
        /// is returned.
        /// </summary>
        public T FetchItemWhereNot<T>(string field, BsonValue isNotEqualTo, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>($"{collectionName}");

                return collection.FindOne(Query.Not(IdToLiteId(field), isNotEqualTo));
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, ex.Message);
                }

                return default;
            }
        }

        public IEnumerable<T> FetchItemsWhereNot<T>(string field, BsonValue isNotEqualTo, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>(collectionName);

                return collection.Find(Query.Not(IdToLiteId(field), isNotEqualTo), 0, int.MaxValue);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, ex.Message);
                }

                return [];
            }
        }

        /// <summary>
        /// Callers can name the key Id while LiteDB stores it as _id; the comparison is exact, so
        /// "id" or "ID" pass through unchanged.
        /// </summary>
        private string IdToLiteId(string field)
        {
            return field == "Id"
                ? "_id"
                : field;
        }

        /// <summary>
        /// Update's own result is not checked, so true means only that nothing threw, even when no
        /// stored document had the item's id.
        /// </summary>
        public bool UpdateItem<T>(T item, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection<T>(collectionName);

                collection.Update(item);

                return true;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error UpdateItem DB: {ex.Message}");
                }

                return false;
            }
        }

        /// <summary>
        /// As with UpdateItem, true means the call did not throw, whether or not a document with
        /// that id existed.
        /// </summary>
        public bool Delete(BsonValue id, string collectionName)
        {
            try
            {
                var collection = _database.GetCollection(collectionName);

                collection.Delete(id);

                return true;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Delete DB: {ex.Message}");
                }

                return false;
            }
        }

        public bool DeleteCollection(string collectionName)
        {
            try
            {
                _database.DropCollection(collectionName);
                return true;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Delete Collection DB: {ex.Message}");
                }

                return false;
            }
        }

        /// <summary>
        /// False covers both a missing collection and a failed check.
        /// </summary>
        public bool CollectionExists(string collectionName)
        {
            try
            {
                return _database.CollectionExists(collectionName);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Check Collection Exists DB: {ex.Message}");
                }

                return false;
            }
        }

        public IEnumerable<string> GetAllCollectionNames()
        {
            try
            {
                return _database.GetCollectionNames();
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Get All Collection Names DB: {ex.Message}");
                }

                return [];
            }
        }

        /// <summary>
        /// Returns the live collection handle, not copied items, so it is only usable while this
        /// database stays open; null signals a failure.
        /// </summary>
        public ILiteCollection<BsonDocument> GetAllItemsInCollectionBson(string collectionName)
        {
            try
            {
                var collection = _database.GetCollection(collectionName);

                return collection;
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Error Get All Items in Collection DB: {ex.Message}");
                }

                return null;
            }
        }

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes repeated Dispose calls no-ops; the database is released only on the
        /// disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _database?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
