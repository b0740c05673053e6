/*
 * Tests three listener pieces: Notifier, QueueByObject and EventChangesProcessor. The test class
 * itself stands in for the change listener, HTTP client, events API, change processor and file
 * processing service. Its fakes record each notification batch in _notified and each API or
 * processor call in _calls, and the tests then check those lists. The events API fake returns
 * missed changes for the configured rule and for an unknown rule. The processing fake refuses only
 * changes named "skipped".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using PilotFilesListener;
using Xunit;

namespace Tests
{
    public class RuleTests : IObjectChangeListener, IPilotHttpClient, IEventsApi, IChangeProcessor, IFileProcessingService
    {
        /// <summary>
        /// Each delivery from Notifier is stored as one array, so the list's count is the number of
        /// deliveries and each entry is one whole batch.
        /// </summary>
        private readonly List<Guid[]> _notified = new List<Guid[]>();
        /// <summary>
        /// Ordered record of API and processor calls, compared in full, so both the order and any
        /// extra or missing call fail the last test.
        /// </summary>
        private readonly List<string> _calls = new List<string>();
        private readonly DRule _rule = new DRule { Id = Guid.NewGuid(), FileExtension = ".rnp" };

        void IObjectChangeListener.Notify(IEnumerable<Guid> ids) => _notified.Add(ids.ToArray());
        IEventsApi IPilotHttpClient.GetEventsApi(IEventsCallback callback) => this;
        void IEventsApi.SubscribeChanges(List<DRule> rules) => _calls.Add("subscribe");
        /// <summary>
        /// One missed changeset belongs to the configured rule and one to a random rule id absent
        /// from the settings, whose change must reach no fake.
        /// </summary>
        List<Tuple<Guid, DChangesetData[]>> IEventsApi.GetMissedChanges() => new List<Tuple<Guid, DChangesetData[]>>
        {
            Tuple.Create(_rule.Id, new[] { Changeset("missed") }),
            Tuple.Create(Guid.NewGuid(), new[] { Changeset("unknown rule") })
        };
        /// <summary>
        /// Records two booleans instead of ids so the expected text is fixed; the test expects both
        /// True for a changeset built by Changeset under _rule.
        /// </summary>
        void IEventsApi.AcceptChange(Guid changesetId, Guid ruleId) => _calls.Add($"accept {changesetId == Guid.Empty} {ruleId == _rule.Id}");
        void IChangeProcessor.Process(DChange change, DRule rule, Guid changesetDataIdentity) => _calls.Add("process " + change.New.Attributes["name"].StrValue);
        /// <summary>
        /// Only a change named "skipped" is refused, which the last test expects to end in
        /// AcceptChange rather than Process.
        /// </summary>
        bool IFileProcessingService.CanProcessChange(INChange change) => change.New.Attributes["name"].StrValue != "skipped";

        /// <summary>
        /// One change with no old object and a new object carrying just the "name" attribute that
        /// the fakes read.
        /// </summary>
        private static DChangesetData Changeset(string name) => new DChangesetData { Changes = { new DChange(null, new DObject { Attributes = { { "name", name } } }) } };

        [Fact]
        public void NotifierCallsEachSubscribedListenerOnceWithTheWholeBatch()
        {
            var notifier = new Notifier();
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), other = Guid.NewGuid();
            notifier.Subscribe(new[] { a, b }, this);
            notifier.Notify(new[] { a, b, other });
            notifier.Notify(new[] { other });
            // The mixed batch reaches the listener once with all three ids, the unsubscribed one
            // included, while a batch of only the unsubscribed id delivers nothing.
            Assert.Equal(new[] { a, b, other }, _notified.Single());

            notifier.Unsubscribe(new[] { a }, this);
            notifier.Notify(new[] { a });
            notifier.Notify(new[] { b });
            // After a is unsubscribed, a batch of only a is dropped but b still arrives, giving
            // two deliveries in total.
            Assert.Equal(new[] { b }, _notified.Last());
            Assert.Equal(2, _notified.Count);
        }

        [Fact]
        public void QueueByObjectRunsOneObjectsWorkInOrderPastAFaultWhileOthersRunAlongside()
        {
            var queue = new QueueByObject();
            var order = new List<string>();
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            var release = new ManualResetEventSlim();
            // Blocks the first object's queue until release is set, holding back the two jobs
            // queued after it.
            queue.Enqueue(first, () => { release.Wait(); lock (order) order.Add("slow"); });
            queue.Enqueue(first, () => throw new InvalidOperationException());
            queue.Enqueue(first, () => { lock (order) order.Add("after fault"); });
            queue.Enqueue(second, () => { lock (order) order.Add("other object"); });
            // Only the second object's job can finish while the first is blocked, so a count of 1
            // shows different objects run independently.
            Listener.WaitFor(() => { lock (order) return order.Count == 1; });
            release.Set();
            Listener.WaitFor(() => { lock (order) return order.Count == 3; });
            // "after fault" following "slow" shows the exception neither stopped nor reordered
            // later work for the same object.
            Assert.Equal(new[] { "other object", "slow", "after fault" }, order);

            var runs = 0;
            var busy = Guid.NewGuid();
            System.Threading.Tasks.Parallel.For(0, 2000, x => queue.Enqueue(busy, () => Interlocked.Increment(ref runs)));
            Listener.WaitFor(() => runs >= 2000);
            // The pause lets any duplicate run show up, so exactly 2000 means each of the
            // concurrent enqueues ran once.
            Thread.Sleep(200);
            Assert.Equal(2000, runs);
        }

        [Fact]
        public void EventChangesProcessorProcessesOrAcceptsEachChangeAndIgnoresUnknownRules()
        {
            // The test instance is passed as the HTTP client, change processor and file processing
            // service.
            var processor = new EventChangesProcessor(new PilotFilesListener.Settings.Settings { Rules = new[] { _rule } }, this, Logger.Instance, this, this);
            processor.StartListen();
            processor.NotifyChange(_rule.Id, Changeset("pushed"));
            processor.NotifyChange(_rule.Id, Changeset("skipped"));
            processor.NotifyChange(Guid.NewGuid(), Changeset("unknown rule"));
            // Traced: subscribe, then the known rule's missed change is processed before the
            // pushed one, "skipped" is accepted, and both unknown-rule changes cause no call.
            Assert.Equal(new[] { "subscribe", "process missed", "process pushed", "accept True True" }, _calls);
        }
    }
}
