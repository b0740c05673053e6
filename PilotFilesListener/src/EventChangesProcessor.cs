/*
 * Subscribes to server change events for the configured rules and routes each change either to the
 * change processor or straight to acknowledgement. StartListen subscribes first and then replays
 * the changes the server reports as missed, and live events arrive through NotifyChange. A change
 * is processed only when the file processing service allows it; otherwise it is accepted at once
 * without conversion. Events for rule ids not in the settings are skipped.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;

namespace PilotFilesListener
{
    internal class EventChangesProcessor : IEventChangeProcessor, IEventsCallback
    {
        private readonly ILog _logger;
        private readonly IChangeProcessor _changeProcessor;
        private readonly IFileProcessingService _fileProcessingService;
        private readonly List<DRule> _rules;
        private readonly IEventsApi _eventsApi;

        public EventChangesProcessor(Settings.Settings settings, IPilotHttpClient client, ILog logger
            , IChangeProcessor changeProcessor, IFileProcessingService fileProcessingService)
        {
            _logger = logger;
            _changeProcessor = changeProcessor;
            _fileProcessingService = fileProcessingService;
            // A copy taken at construction; later edits to the settings list do not reach it.
            _rules = new List<DRule>(settings.Rules);
            // Registers this object as the events callback, so NotifyChange receives live events.
            _eventsApi = client.GetEventsApi(this);
        }

        public void StartListen()
        {
            _eventsApi.SubscribeChanges(_rules);
            ProcessMissedFiles(_rules);
        }

        public void Process(DChangesetData[] changes, DRule rule)
        {
            foreach (var dChangesetData in changes)
            {
                foreach (var dChange in dChangesetData.Changes)
                {
                    if (_fileProcessingService.CanProcessChange(dChange))
                    {
                        _changeProcessor?.Process(dChange, rule, dChangesetData.Identity);
                    }
                    else
                    {
                        // Acknowledgement is per change, so a changeset with three rejected
                        // changes is accepted three times.
                        AcceptChange(dChangesetData.Identity, rule.Id);
                    }
                }
            }
        }

        public void NotifyChange(Guid ruleId, DChangesetData change)
        {
            var rule = _rules.FirstOrDefault(x => x.Id == ruleId);
            // Unknown rule ids are neither processed nor acknowledged.
            if (rule != null)
            {
                Process(new[] { change }, rule);
            }
        }

        private void ProcessMissedFiles(List<DRule> rules)
        {
            var missedChanges = _eventsApi.GetMissedChanges();
            _logger.Debug(string.Format("{0} missed changes.", missedChanges.Count));
            foreach (var missedParams in missedChanges)
            {
                // Item1 is the rule id and Item2 its changesets.
                var rule = rules.FirstOrDefault(x => x.Id == missedParams.Item1);
                if (rule != null)
                {
                    Process(missedParams.Item2, rule);
                }
            }
        }

        public void AcceptChange(Guid changesetId, Guid ruleId)
        {
            _eventsApi.AcceptChange(changesetId, ruleId);
        }
    }
}
