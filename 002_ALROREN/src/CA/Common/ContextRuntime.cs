/*
 * A disposable string-to-string bag with an identifier, used here to gather the steps of one
 * operation and write them as a JSON log entry. SetValue adds or overwrites, GetValue returns null
 * for absent keys, and the indexer forwards to both. Equality and hash code depend only on Id,
 * which starts as a new GUID and can be replaced.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CA.Common
{
    public class ContextRuntime : IDisposable
    {
        /// <summary>
        /// Dispose sets this to null. After that, ContainsKey, SetValue and GetValue throw
        /// NullReferenceException, so an instance must not be used once disposed.
        /// </summary>
        private Dictionary<string, string> _Resource = new Dictionary<string, string>();
        private string _Id = Guid.NewGuid().ToString();

        #region 构造
        public ContextRuntime()
        {

        }
        #endregion

        #region 释放资源
        public void Dispose()
        {
            if (this._Resource != null)
            {
                this._Resource.Clear();
                this._Resource = null;
            }
            GC.SuppressFinalize(this);

        }
        #endregion

        #region 获取当前上下文是否包含某键
        /// <summary>
        /// 获取当前上下文是否包含某键
        /// </summary>
        public bool ContainsKey(string key)
        {
            return _Resource.ContainsKey(key);
        }
        #endregion

        #region 设置值
        /// <summary>
        /// 设置值
        /// </summary>
        public void SetValue(string key, string value)
        {
            // Checking first turns SetValue into an add-or-replace, where Add alone would throw on
            // a duplicate key.
            if (ContainsKey(key))
            {
                _Resource[key] = value;
            }
            else
            {
                _Resource.Add(key, value);
            }
        }
        #endregion

        #region 获取值
        /// <summary>
        /// 获取值
        /// </summary>
        public string GetValue(string key)
        {
            if (ContainsKey(key))
            {
                return _Resource[key];
            }
            else
            {
                // A missing key and a key stored with a null value both come back as null.
                return null;
            }
        }
        #endregion

        #region 索引
        public string this[string key]
        {
            get
            {
                return GetValue(key);
            }
            set
            {
                SetValue(key, value);
            }
        }
        #endregion

        #region 标识
        /// <summary>
        /// 标识
        /// </summary>
        public string Id
        {
            get
            {
                return _Id;
            }
            set
            {
                _Id = value;
            }
        }
        #endregion

        #region ToString()
        public override string ToString()
        {
            // The output has the form {"Id":"...","Data":{"key":"value"}}. After Dispose, Data is
            // written as null.
            return JsonConvert.SerializeObject(new { Id = _Id, Data = _Resource });
        }
        #endregion

        #region GetHashCode()
        public override int GetHashCode()
        {
            // The hash follows Id, so Id must not change while the object is held in a hashed
            // collection.
            return _Id.GetHashCode();
        }
        #endregion

        public override bool Equals(object obj)
        {

            if (obj == null) return false;
            if (!(obj is ContextRuntime)) return false;
            // Two instances are equal when their Id strings match, for example two runtimes given
            // the same contextId.
            return ((ContextRuntime)obj).Id == this.Id;

        }
    }
}
