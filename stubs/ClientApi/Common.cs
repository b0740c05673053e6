// Stand-in for the document server's client library: the Ascon.Pilot.Common and
// Ascon.Pilot.Common.Connection types this project calls, written from its callers.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Xml.Serialization;

namespace Ascon.Pilot.Common
{
    public interface IProvideDto<out T>
    {
        T Dto { get; }
    }

    public enum LoadingMode { Lazy }

    public enum AccessMode { Exclusive }

    /// <summary>
    /// At most size items, each made by the factory when first needed and lent to one caller at a
    /// time; Acquire waits while all are lent.
    /// </summary>
    public class Pool<T> : IDisposable where T : IDisposable
    {
        private readonly Func<Pool<T>, T> _factory;
        private readonly SemaphoreSlim _free;
        private readonly ConcurrentBag<T> _idle = new ConcurrentBag<T>();
        private readonly ConcurrentBag<T> _all = new ConcurrentBag<T>();

        public Pool(int size, Func<Pool<T>, T> factory, LoadingMode loadingMode, AccessMode accessMode)
        {
            _factory = factory;
            _free = new SemaphoreSlim(size, size);
        }

        public T Acquire()
        {
            _free.Wait();
            if (_idle.TryTake(out var item))
                return item;
            item = _factory(this);
            _all.Add(item);
            return item;
        }

        public void Release(T item)
        {
            _idle.Add(item);
            _free.Release();
        }

        public void Dispose()
        {
            foreach (var item in _all)
                item.Dispose();
        }
    }

    public static class SpecialDirectoryProvider
    {
        public static string GetTempPath() => Path.GetTempPath();
    }

    /// <summary>
    /// An error the server answered with.
    /// </summary>
    public class PilotException : Exception
    {
        public PilotException(string message) : base(message) { }
    }
}

namespace Ascon.Pilot.Common.Connection
{
    public class ConnectionParams
    {
        public string Server { get; set; }
        public string UserName { get; set; }

        [XmlIgnore]
        public SecureString Password { get; set; }

        /// <summary>
        /// The password as XmlSerializer writes and reads it.
        /// </summary>
        [XmlElement("Password")]
        public string PasswordText
        {
            get => Password == null ? null : new NetworkCredential("", Password).Password;
            set => Password = new NetworkCredential("", value).SecurePassword;
        }
    }
}
