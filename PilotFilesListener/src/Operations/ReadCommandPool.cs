/*
 * Hands out command wrappers from a pool whose base is set up with size 5, lazy loading and
 * exclusive access. Each read method acquires a wrapper, runs the caller's delegate on it and
 * releases the wrapper in a finally block. An exception in the delegate therefore still returns
 * the wrapper to the pool. The three methods differ only in the result constraint: a value type, a
 * DTO type or a read-only list.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.Common;

namespace PilotFilesListener.Operations
{
    class ReadCommandPool<T> : Pool<T> where T : IDisposable
    {
        private const int DEFAULT_POOL_SIZE = 5;

        public ReadCommandPool(Func<Pool<T>, T> factory)
            : base(DEFAULT_POOL_SIZE, factory, LoadingMode.Lazy, AccessMode.Exclusive)
        {
        }

        public TResult ReadStruct<TResult>(Func<T, TResult> reader) where TResult : struct
        {
            var command = Acquire();
            try
            {
                return reader(command);
            }
            finally
            {
                Release(command);
            }
        }

        public TResult ReadDto<TResult>(Func<T, TResult> reader) where TResult : IProvideDto<TResult>
        {
            var command = Acquire();
            try
            {
                return reader(command);
            }
            finally
            {
                Release(command);
            }
        }

        public IReadOnlyList<TElement> ReadList<TElement>(Func<T, IReadOnlyList<TElement>> reader)
        {
            var command = Acquire();
            try
            {
                return reader(command);
            }
            finally
            {
                Release(command);
            }
        }
    }
}
