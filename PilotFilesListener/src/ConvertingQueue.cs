/*
 * Runs file conversions one at a time on a background task that the constructor starts. Convert
 * only enqueues a path and a callback, and Process converts the items in the order they were
 * added, passing each converted path to its callback. The consumer keeps waiting for new items,
 * since nothing marks the queue complete.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ascon.Pilot.BimConverters.Core;
using log4net;

namespace PilotFilesListener
{
    internal class ConvertingQueue
    {
        private readonly ILog _logger;
        private readonly IConverterToIFC _converter;
        private readonly BlockingCollection<Tuple<String, Action<String>>> _queue = new BlockingCollection<Tuple<String, Action<String>>>();

        public ConvertingQueue(IConverterToIFC converter, ILog logger)
        {
            _converter = converter;
            _logger = logger;
            Task.Run(() => Process());
        }

        public void Convert(String path, Action<String> successAction)
        {
            _queue.Add(new Tuple<string, Action<String>>(path, successAction));
        }

        private void Process()
        {
            foreach (var pair in _queue.GetConsumingEnumerable())
            {
                // A failure in the converter or in the callback is logged and the loop moves on.
                // The callback runs only after a successful conversion.
                try
                {
                    var path = _converter.Convert(pair.Item1);
                    pair.Item2(path);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message, ex);
                }
            }
        }
    }
}
