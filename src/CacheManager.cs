/*
 * Keeps posts ordered from least to most recently added and caps their combined PostContent length
 * at MAX_SIZE characters, clearing the content of each post it evicts.
 */
using System;
using System.Collections.Generic;

namespace MopReader
{
    public class CacheManager
    {
        private List<PostViewModel> _cacheList;
        private readonly int MAX_SIZE = 1024 * 1024 * 5;
        public CacheManager()
        {
            _cacheList = new List<PostViewModel>();
        }

        public void AddItem(PostViewModel pvm)
        {
            var index = _cacheList.IndexOf(pvm);
            if (index != -1)
            {
                _cacheList.RemoveAt(index);
                _cacheList.Add(pvm);
            }
            else
            {
                _cacheList.Add(pvm);
                int totalCount = 0;
                int cacheLength = 0;
                // Sums lengths from the newest post back; where the total first exceeds the limit,
                // that post and every older one are removed from the front. With A at 3M, B at 2M
                // and new C at 1M characters, the total passes 5,242,880 at A, leaving B, C.
                for (int i = _cacheList.Count - 1; i >= 0; i--)
                {
                    cacheLength = _cacheList[i].PostContent.Length;
                    totalCount += cacheLength;
                    if (totalCount > MAX_SIZE) // 当前postview的内容需要清掉
                    {
                        // A new post that alone exceeds the limit is kept, and only the older
                        // posts are evicted.
                        if (_cacheList.Count - 1 == i ) // 这是最新的 
                        {
                            i--;
                        }
                        while (i >= 0)
                        {
                            _cacheList[0].PostContent = string.Empty;
                            _cacheList.RemoveAt(0);
                            i--;
                        }
                    }
                }
            }
        }
    }
}
