/*
 * Keeps the user's favorited posts in an observable collection of PostViewModel and stores them as
 * XML in isolated storage. AddItem appends a post only when no entry has both the same Title and
 * the same Url. LoadFavorites deserializes flat PostItemForSave records and appends rebuilt view
 * models, so it expects to run on an empty collection. SaveFavorites flattens the collection the
 * other way and overwrites the file. Each post's Color goes through the file packed into one int
 * as ARGB.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using System.IO.IsolatedStorage;
using System.IO;
using System.Xml.Serialization;

namespace MopReader
{
    /// <summary>
    /// 我所关注的帖子
    /// </summary>
    public class FavoritesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One file name, relative to the application's isolated store, is shared by LoadFavorites
        /// and SaveFavorites.
        /// </summary>
        const String FILE_NAME = "FavoritesPost.xml";

        public FavoritesViewModel()
        {
            // Created here so FavoritesItems is never null and bindings keep seeing one instance,
            // since the setter is private.
            this.FavoritesItems = new ObservableCollection<PostViewModel>();
        }

        /// <summary>
        /// 帖子集合
        /// </summary>
        public ObservableCollection<PostViewModel> FavoritesItems
        {
            get;
            private set;
        }

        /// <summary>
        /// 添加帖子到关注夹（如果关注夹中没有那么返回值为true）
        /// </summary>
        /// <param name="pvm"></param>
        /// <returns></returns>
        public bool AddItem(PostViewModel pvm)
        {
            int nIndex = -1;
            for (int i = 0; i < FavoritesItems.Count; i++)
            {
                // A duplicate needs both Title and Url equal, so a post with the same Url but a
                // different Title is added as a new entry.
                if (pvm.Title == FavoritesItems[i].Title &&
                    pvm.Url == FavoritesItems[i].Url)
                {
                    nIndex = i;
                    break;
                }
            }
            // Returns true only when the post was appended; PostPage uses the result to choose
            // which message to show.
            if (nIndex == -1)
            {
                FavoritesItems.Add(pvm);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Flat record that XmlSerializer writes by mapping its public fields to elements; Color is
        /// held here as a packed int.
        /// </summary>
        public class PostItemForSave
        {
            public String Url;
            public int ForegroundColor;
            public String PostCount;
            public bool IsAuthorOnly;
            public String Title;
            public int PageCount;
            public int CurrentPageIndex;
        }
        #region 从文件载入数据
        /// <summary>
        /// 从孤立储存载入关注夹
        /// </summary>
        public void LoadFavorites()
        {
            // Starts empty, so a file that is empty or cannot be read leaves the collection
            // unchanged.
            List<PostItemForSave> items = new List<PostItemForSave>();
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // OpenOrCreate makes the first run create an empty file; deserializing that file
                // throws, and the catch below swallows the error.
                using (IsolatedStorageFileStream stream = storage.OpenFile(FILE_NAME, FileMode.OpenOrCreate))
                {
                    using (TextReader reader = new StreamReader(stream))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(List<PostItemForSave>));
                        try
                        {
                            items = (List<PostItemForSave>)xs.Deserialize(reader);
                            reader.Close();
                        }
                        catch
                        {

                        }
                    }
                }
            }
            for (int i = 0; i < items.Count; i++)
            {
                // Unpacks ARGB from the int. Each shift moves one channel to the low byte, and the
                // byte cast drops the rest: for example, 0x7F112233 gives A=0x7F, R=0x11, G=0x22
                // and B=0x33.
                FavoritesItems.Add(new PostViewModel()
                    {
                        Url = items[i].Url,
                        ForegroundColor = Color.FromArgb((byte)((items[i].ForegroundColor >> 24)),
                        (byte)((items[i].ForegroundColor >> 16)),
                        (byte)((items[i].ForegroundColor >> 8)),
                        (byte)((items[i].ForegroundColor))),
                        PostCount = items[i].PostCount,
                        IsAuthorOnly = items[i].IsAuthorOnly,
                        Title = items[i].Title,
                        PageCount = items[i].PageCount,
                        CurrentPageIndex = items[i].CurrentPageIndex
                    });
            }
        }

        public void SaveFavorites()
        {
            List<PostItemForSave> items = new List<PostItemForSave>();
            for (int i = 0; i < FavoritesItems.Count; i++)
            {
                // Packs the channels as A<<24 | R<<16 | G<<8 | B. Alpha above 127 makes the int
                // negative, and the unpacking in LoadFavorites still reverses it exactly.
                items.Add(new PostItemForSave
                    {
                        Url = FavoritesItems[i].Url,
                        ForegroundColor = (FavoritesItems[i].ForegroundColor.A << 24) |
                            (FavoritesItems[i].ForegroundColor.R << 16) | (FavoritesItems[i].ForegroundColor.G << 8) |
                            (FavoritesItems[i].ForegroundColor.B),
                        PostCount = FavoritesItems[i].PostCount,
                        IsAuthorOnly = FavoritesItems[i].IsAuthorOnly,
                        Title = FavoritesItems[i].Title,
                        PageCount = FavoritesItems[i].PageCount,
                        CurrentPageIndex = FavoritesItems[i].CurrentPageIndex
                    });
            }
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Create truncates an existing file, so afterwards the file holds only the current
                // collection.
                using (IsolatedStorageFileStream stream = storage.OpenFile(FILE_NAME, FileMode.Create))
                {
                    using (TextWriter writer = new StreamWriter(stream))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(List<PostItemForSave>));
                        xs.Serialize(writer, items);
                        writer.Close();
                    }
                }
            }
        }
        #endregion

        #region 通知属性改变
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copies the event to a local so that a handler removed between the null check and the
            // call cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
