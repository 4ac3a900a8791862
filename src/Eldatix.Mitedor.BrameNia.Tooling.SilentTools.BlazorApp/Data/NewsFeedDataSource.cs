/*
 * Keeps a dictionary of news articles, keyed by article ID, that starts from a local JSON cache
 * and is kept current from an Atom feed. The constructor starts InitArticles in the background.
 * InitArticles reads the cache file, or failing that an embedded resource, then fetches the feed
 * and merges it into Articles. UpdateArticlesAsync adds new entries, refreshes changed ones and
 * drops ones the feed no longer lists. Any change is written back to the cache, with a semaphore
 * letting only one write run at a time. FeedUpdated and StatusChanged tell listeners when the
 * article set or the IsUpdating flag changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Markdig;
using Ganss.Xss;
using System.Text.Json;
using System.Reflection;
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    public class NewsFeedDataSource
    {
        /// <summary>
        /// Keyed by the Atom entry id. The cache, the feed merge and ResetReadState all read or
        /// replace entries in this same dictionary.
        /// </summary>
        public Dictionary<string, NewsArticleDataModel> Articles { get; private set; } = new Dictionary<string, NewsArticleDataModel>();

        private readonly string _cacheFileName = "news.json";
        private readonly string _cachePath;
        /// <summary>
        /// Allows one cache write at a time across InitArticles, UpdateFeed, ResetReadState and
        /// UpdateCacheAsync.
        /// </summary>
        private readonly SemaphoreSlim writeNewsCacheSemaphore = new(1, 1);

        public Uri? FeedUri { get; private set; }

        public bool HasArticles { get; private set; }

        /// <summary>
        /// Starts true and only becomes false when UpdateArticlesAsync finishes.
        /// </summary>
        public bool IsUpdating { get; private set; } = true;

        public event Action? FeedUpdated;

        public event EventHandler? StatusChanged;

        public NewsFeedDataSource(IStoragePathProvider storagePathProvider)
        {
            if (Log.CheckLogLevel(LogLevel.Information) == true)
            {
                Log.Write(LogLevel.Information, "** NewsFeedDataSource constructor says hello **");
            }

            // The cache file lives directly in the storage base path.
            _cachePath = storagePathProvider.BasePath;

            string UriString = "https://www.newsfeed.example/news/feed.xml";
            if (string.IsNullOrWhiteSpace(UriString))
            {
                return;
            }
            // Only an absolute http or https address sets FeedUri and starts the background
            // initialization; otherwise the constructor returns before Task.Run.
            if (UriString.Trim().StartsWith("http://") == false && UriString.Trim().StartsWith("https://") == false)
            {
                return;
            }
            if (Uri.TryCreate(UriString.Trim(), UriKind.Absolute, out Uri? result) == true)
            {
                FeedUri = result;
            }
            // Runs InitArticles on the thread pool without awaiting it, so the constructor returns
            // before the cache or the feed is loaded.
            Task.Run(InitArticles).FireAndForgetSafeAsync();
        }

        public async Task InitArticles()
        {
            IsUpdating = true;
            StatusChanged?.Invoke(this, EventArgs.Empty);

            // Cached articles load first, so FeedUpdated can show them before the network fetch
            // finishes.
            ReadArticleCache();
            HasArticles = Articles.Count > 0;
            if (Log.CheckLogLevel(LogLevel.Information) == true)
            {
                Log.Write(LogLevel.Information, $"NEWS Read {Articles.Count} articles from cache.");
            }
            FeedUpdated?.Invoke();
            // The cache is rewritten only when the merge changed something, so an unchanged or
            // unreachable feed leaves the file alone.
            if (await UpdateArticlesAsync() == true)
            {
                HasArticles = true;
                await WriteArticleCacheAsync();
            }
            FeedUpdated?.Invoke();
        }

        private async Task<bool> UpdateArticlesAsync()
        {
            bool isFeedUpdated = false;
            IsUpdating = true;
            StatusChanged?.Invoke(this, EventArgs.Empty);

            // The fetch returns an empty list on any failure, so the merge below is skipped and
            // Articles keeps its cached entries.
            List<NewsArticleDataModel> articlesFromFeed = await FetchNewsFeedAsync(FeedUri);

            if (articlesFromFeed.Count > 0)
            {
                foreach (var feedArticle in articlesFromFeed)
                {
                    // A known article is replaced only if the feed's LastUpdate is later. For
                    // example, a cached entry from 1 March is refreshed by a feed entry from 5
                    // March and ignored for one from 28 February.
                    if (Articles.TryGetValue(feedArticle.ID, out NewsArticleDataModel existingArticle))
                    {
                        if (feedArticle.LastUpdate.CompareTo(existingArticle.LastUpdate) > 0)
                        {
                            // Copies the feed's fields into the existing object. IsNew is not
                            // copied, so the article's read state is kept, and IsUpdated is set.
                            UpdateNewsArticleDataModel(feedArticle, existingArticle);
                            isFeedUpdated = true;
                            Log.Write(LogLevel.Debug, $"NEWS Updated article " +
                            $"{feedArticle.ID}.");
                        }
                    }
                    else
                    {
                        Articles.Add(feedArticle.ID, feedArticle);
                        isFeedUpdated = true;
                        if (Log.CheckLogLevel(LogLevel.Debug) == true)
                        {
                            Log.Write(LogLevel.Debug, $"NEWS Added article " +
                              $"{feedArticle.ID}.");
                        }
                    }
                }
                // Keys are copied to a list first so entries can be removed while looping. Any
                // article the feed no longer lists is dropped from Articles.
                foreach (var articleId in Articles.Keys.ToList())
                {
                    if (articlesFromFeed.Find(a => a.ID == articleId) == null)
                    {
                        Articles.Remove(articleId);
                        if (Log.CheckLogLevel(LogLevel.Debug) == true)
                        {
                            Log.Write(LogLevel.Debug, $"NEWS Removed article " +
                              $"{articleId}.");
                        }
                        isFeedUpdated = true;
                    }
                }
            }
            IsUpdating = false;
            StatusChanged?.Invoke(this, EventArgs.Empty);
            return isFeedUpdated;
        }

        /// <summary>
        /// Parses each Atom entry of the feed into an article. On any error it returns the entries
        /// parsed before the error, which is none if the request failed.
        /// </summary>
        private async Task<List<NewsArticleDataModel>> FetchNewsFeedAsync(Uri uri)
        {
            List<NewsArticleDataModel> articles = new();
            if (Log.CheckLogLevel(LogLevel.Debug) == true)
            {
                Log.Write(LogLevel.Debug, $"FetchNewsFeedAsync()");
            }

            try
            {
                HttpClient http = new HttpClient();
                var response = await http.GetAsync(uri);
                // A non-success status throws HttpRequestException and is logged as an error
                // below. Parse failures land in the general catch and are logged as a warning.
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync();
                var xdoc = XDocument.Parse(body);
                // Every element lookup uses the Atom namespace; elements outside it are not found.
                XNamespace ns = "http://www.w3.org/2005/Atom";

                IEnumerable<XElement> entryElements = xdoc.Descendants(ns + "entry").Select(el => el);
                foreach (XElement feedEntry in entryElements)
                {
                    string id = feedEntry.Descendants(ns + "id").FirstOrDefault()?.Value ?? string.Empty;
                    string author = feedEntry.Descendants(ns + "author").FirstOrDefault()?.Descendants(ns + "name").FirstOrDefault()?.Value ?? string.Empty;
                    // Content keeps the content element's XML markup, tag included, while title,
                    // summary and the dates take only the text.
                    string content = feedEntry.Element(ns + "content")?.ToString() ?? string.Empty;
                    string title = feedEntry.Descendants(ns + "title").FirstOrDefault()?.Value ?? string.Empty;
                    string summary = feedEntry.Descendants(ns + "summary").FirstOrDefault()?.Value ?? string.Empty;
                    string updated = feedEntry.Descendants(ns + "updated").FirstOrDefault()?.Value ?? string.Empty;
                    string published = feedEntry.Descendants(ns + "published").FirstOrDefault()?.Value ?? string.Empty;
                    // A missing updated or published date becomes the current time. A malformed
                    // one makes Parse throw and ends the loop.
                    DateTimeOffset lastUpdate = string.IsNullOrEmpty(updated) ? DateTimeOffset.Now : DateTimeOffset.Parse(updated);
                    DateTimeOffset publishedDate = string.IsNullOrEmpty(published) ? DateTimeOffset.Now : DateTimeOffset.Parse(published);

                    // IsNew is true when the entry was published within the last 90 days; for
                    // example, 30 days ago is new and 120 days ago is not. An entry with no
                    // published date counts as new.
                    NewsArticleDataModel feedArticle = new NewsArticleDataModel()
                    {
                        Author = author,
                        Content = content,
                        ID = id,
                        IsNew = publishedDate > DateTime.UtcNow - TimeSpan.FromDays(90),
                        IsUpdated = false,
                        LastUpdate = lastUpdate,
                        PublishedDate = publishedDate,
                        Summary = summary,
                        Title = title
                    };
                    articles.Add(feedArticle);
                }

                // The feed path's last segment is used only in the log message.
                string? uriString = FeedUri?.Segments.Last();
                if (Log.CheckLogLevel(LogLevel.Information) == true)
                {
                    Log.Write(LogLevel.Information, $"NEWS Retrieved {articles.Count} articles from {uriString}");
                }
            }
            catch (HttpRequestException exception)
            {
                if (Log.CheckLogLevel(LogLevel.Error) == true)
                {
                    Log.Write(LogLevel.Error, $"Error Fetching news: {exception.Message}");
                }
            }
            catch (Exception)
            {
                if (Log.CheckLogLevel(LogLevel.Warning) == true)
                {
                    Log.Write(LogLevel.Warning, $"Could not retrieve news feed. Please check URI and internet connection.");
                }
            }
            return articles;
        }

        /// <summary>
        /// Serializes all articles to the cache file and returns true when there was at least one.
        /// With no articles it writes nothing and returns false, so the existing cache is not
        /// replaced by an empty list.
        /// </summary>
        private async Task<bool> WriteArticleCacheAsync()
        {
            List<NewsArticleDataModel> articles = Articles.Values.ToList();
            if (articles.Count > 0)
            {
                await writeNewsCacheSemaphore.WaitAsync();
                try
                {
                    string filePathAndName = Path.Combine(_cachePath, _cacheFileName);
                    // The old file is deleted before the new text is written.
                    if (File.Exists(filePathAndName) == true)
                    {
                        File.Delete(filePathAndName);
                    }
                    string jsonString = JsonSerializer.Serialize(articles);
                    await File.WriteAllTextAsync(filePathAndName, jsonString);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning) == true)
                    {
                        Log.Write(LogLevel.Warning, $"Could not write news cache.");
                    }
                }
                writeNewsCacheSemaphore.Release();
                return true;
            }
            return false;
        }

        public async Task UpdateCacheAsync()
        {
            await WriteArticleCacheAsync();
        }

        /// <summary>
        /// Loads the cache file if it exists, otherwise the news.json resource embedded in this
        /// assembly as a starting set. A duplicate ID makes Add throw; the catch logs it and keeps
        /// the articles added before.
        /// </summary>
        private void ReadArticleCache()
        {
            try
            {
                string filePathAndName = Path.Combine(_cachePath, _cacheFileName);
                if (File.Exists(filePathAndName) == true)
                {
                    using var reader = new StreamReader(File.OpenRead(filePathAndName));
                    string jsonString = reader.ReadToEnd();
                    List<NewsArticleDataModel>? articleList = JsonSerializer.Deserialize<List<NewsArticleDataModel>>(jsonString);
                    if (articleList is not null)
                    {
                        foreach (var article in articleList)
                        {
                            Articles.Add(article.ID, article);
                        }
                    }
                }
                else
                {
                    Assembly? assembly = GetType().Assembly;
                    string? resourcePath = $"{assembly.GetName().Name}.markdown.news.json";
                    // The resource name is the assembly name followed by ".markdown.news.json".
                    if (assembly.GetManifestResourceNames().Contains(resourcePath) == true)
                    {
                        using Stream? stream = assembly.GetManifestResourceStream(resourcePath);
                        if (stream is not null)
                        {
                            using var reader = new StreamReader(stream);
                            string jsonString = reader.ReadToEnd();
                            List<NewsArticleDataModel>? articleList = JsonSerializer.Deserialize<List<NewsArticleDataModel>>(jsonString);
                            if (articleList is not null)
                            {
                                foreach (var article in articleList)
                                {
                                    Articles.Add(article.ID, article);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Log.CheckLogLevel(LogLevel.Warning) == true)
                {
                    Log.Write(LogLevel.Warning, $"Could not load news cache.");
                    Log.Write(LogLevel.Warning, e.Message);
                }
            }
        }

        /// <summary>
        /// Unlike InitArticles, this updates HasArticles, writes the cache and raises the events
        /// only when the merge changed something.
        /// </summary>
        public async Task UpdateFeed()
        {
            if (await UpdateArticlesAsync() == true)
            {
                HasArticles = Articles.Count > 0;
                await WriteArticleCacheAsync();
                FeedUpdated?.Invoke();
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marks every article as new again and stores that in the cache. Only FeedUpdated is
        /// raised, not StatusChanged.
        /// </summary>
        public async Task ResetReadState()
        {
            foreach (var kvp in Articles)
            {
                kvp.Value.IsNew = true;
            }
            await UpdateCacheAsync();
            FeedUpdated?.Invoke();
        }

        /// <summary>
        /// Overwrites the destination's content fields with the source's and leaves its ID and
        /// IsNew untouched.
        /// </summary>
        private static void UpdateNewsArticleDataModel(NewsArticleDataModel source, NewsArticleDataModel destination)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            destination.Author = source.Author;
            destination.Content = source.Content;
            destination.IsUpdated = true;
            destination.LastUpdate = source.LastUpdate;
            destination.PublishedDate = source.PublishedDate;
            destination.Summary = source.Summary;
            destination.Title = source.Title;
        }
    }
}
