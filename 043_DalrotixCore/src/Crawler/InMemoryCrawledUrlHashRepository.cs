/*
 * Records crawled pages as their 64-bit URI hashes in a concurrent set, so duplicate checks need
 * no string comparison. Zero counts as "no hash" and is never stored.
 */
using System;
using System.Collections.Concurrent;

namespace Dalrotix.Core.Crawler
{
	internal class InMemoryCrawledUrlHashRepository : ICrawledUrlRepository
	{
		ConcurrentHashSet<long> _urlRepository = new ConcurrentHashSet<long>();
        public ConcurrentHashSet<long> CrawledUrls { get { return _urlRepository; } }

        public bool Contains(PageToCrawl page)
		{
			return _urlRepository.Contains(page.UriHash);
		}

		/// <summary>
		/// Returns true only when the hash is non-zero and newly added. A null page, a zero hash or
		/// a disposed set gives false. A NullReferenceException recreates the set if it is missing,
		/// then still returns false.
		/// </summary>
		public bool AddIfNew(PageToCrawl page)
		{
            try
            {
                if (page == null || page.UriHash == 0 || _urlRepository == null)
                    return false;

                if (_urlRepository.Contains(page.UriHash))
                    return false;

                return AddIfNew(page.UriHash);
            }
            catch (NullReferenceException)
            {
                if (_urlRepository == null)
                {
                    _urlRepository = new ConcurrentHashSet<long>();
                }
                return false;
            }
            catch
            {
                return false;
            }
		}

		public bool AddIfNew(long urlHash)
		{
            if (urlHash != 0)
            {
                return _urlRepository.Add(urlHash);
            }

            return false;
        }

		/// <summary>
		/// Afterwards, AddIfNew(PageToCrawl) returns false until the set is recreated.
		/// </summary>
		public virtual void Dispose()
		{
			if (_urlRepository != null)
				_urlRepository.Clear();

			_urlRepository = null;
		}
	}
}
