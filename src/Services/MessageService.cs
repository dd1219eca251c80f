/*
 * Stores user-facing notification messages in the data context, moves them through the Sent,
 * Delivered and Dismissed states, and sends Pushbullet notes about them. Broadcast creates a
 * message in Sent state. ReceivedMessages marks every undismissed message Delivered as it returns
 * them, while Dismiss and DismissAll mark messages Dismissed. RemoveExpired, NotifyErrors and
 * NotifyProposedDownloads carry Hangfire attributes that block overlapping runs and retries.
 * RemoveExpired deletes dismissed or old messages, and the two notify methods push a summary note
 * when the Pushbullet integration is enabled. Every change is persisted by calling Save on the
 * shared context.
 */
using Alessandria.Helpers;
using Alessandria.Models.Context;
using Alessandria.Models.Context.System;
using Hangfire;
using Newtonsoft.Json;
using NLog;
using PushBulletSharp.Core;
using PushBulletSharp.Core.Models.Requests;
using PushBulletSharp.Core.Models.Responses;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Alessandria.Services
{
    public class MessageService
    {
        private readonly Context _context;
        private readonly ConfigurationService _configurationService;

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public MessageService(Context context, ConfigurationService configurationService)
        {
            _context = context;
            _configurationService = configurationService;
        }
        public void Broadcast(Exception ex, string message = "")
        {
            // GetFrame(1) is the method that called this overload, so the error text names that
            // caller; a call routed through another wrapper method would name the wrapper instead.
            var callerName = new StackTrace().GetFrame(1).GetMethod().Name;
            // Produces an Error-type message whose payload holds both the optional text and the
            // exception, which the other overload serializes to JSON.
            Broadcast(TranslateHelper.Translate("messages.error"), MessageTypes.Error, TranslateHelper.Translate("messages.exceptionInCaller", data: new { callerName }), new { message, exception = ex });
        }
        /// <summary>
        /// Every new message starts in Sent state on the Online channel, stamped with local time.
        /// The payload is stored as JSON text, so a null payload is stored as the JSON literal
        /// null.
        /// </summary>
        public void Broadcast(string title, MessageTypes type, string content, object additioalPayload = null)
        {
            var message = new Message
            {
                Creation = DateTimeOffset.Now,
                State = MessageStates.Sent,
                Type = type,
                Channel = MessageChannels.Online,
                Title = title,
                Content = content,
                AdditionalPayload = JsonConvert.SerializeObject(additioalPayload)
            };
            // Adding only stages the message; Save writes it out.
            _context.Messages.Add(message);
            _context.Save();
        }
        public void Dismiss(string messageId)
        {
            // Marking a message Dismissed hides it from ReceivedMessages and makes RemoveExpired
            // delete it on its next run.
            var message = _context.Messages.FindById(messageId);
            message.State = MessageStates.Dismissed;
            _context.Save();
        }
        public void DismissAll()
        {
            // Every message not yet dismissed is switched to Dismissed, and a single Save after
            // the loop writes all of them together.
            var messages = _context.Messages.Where(o => o.State != MessageStates.Dismissed).OrderByDescending(o => o.Creation);
            foreach (var message in messages)
            {
                message.State = MessageStates.Dismissed;
            }
            _context.Save();
        }
        public IEnumerable<Message> ReceivedMessages()
        {
            // Reading counts as delivery: each undismissed message becomes Delivered before it is
            // returned. This drops it from the Sent count that StatusReportingService reports and
            // from the set NotifyErrors looks at.
            var messages = _context.Messages.Where(o => o.State != MessageStates.Dismissed).OrderByDescending(o => o.Creation);
            foreach (var message in messages)
            {
                message.State = MessageStates.Delivered;
            }
            _context.Save();
            return messages;
        }

        /// <summary>
        /// A zero timeout on DisableConcurrentExecution makes a run fail at once instead of waiting
        /// when another run holds the lock. Zero AutomaticRetry attempts means a failed run is not
        /// queued again.
        /// </summary>
        [DisableConcurrentExecution(0)]
        [AutomaticRetry(Attempts = 0)]
        public void RemoveExpired()
        {
            try
            {
                // A message is removed once it is dismissed, or once it is older than two days
                // whatever its state. For example, a message created three days ago that is still
                // Sent is deleted.
                var expiredThreshold = DateTimeOffset.Now.AddDays(-2);
                // Ids are materialized with ToList before deleting, so the query is not enumerated
                // while its source is being changed.
                var messageIds = _context.Messages.Where(o => o.State == MessageStates.Dismissed || (o.Creation < expiredThreshold)).Select(o => o.Id).ToList();
                foreach (var messageId in messageIds)
                {
                    _context.Messages.RemoveById(messageId);
                }
                _context.Save();
            }
            catch (Exception ex)
            {
                // The failure is both logged and broadcast, so it shows up as an Error message
                // that a later run removes once it is dismissed or two days old.
                _log.Error(ex);
                Broadcast(ex);
            }
        }

        [DisableConcurrentExecution(0)]
        [AutomaticRetry(Attempts = 0)]
        public void NotifyErrors()
        {
            // When Pushbullet is disabled the job does nothing.
            if (_configurationService.Configuration.Integrations.Pushbullet.Enabled)
            {
                // Any error message not in Delivered state counts, dismissed ones included until
                // RemoveExpired deletes them. Each run pushes a note again while any remain.
                var errors = _context.Messages.Where(o => o.Type == MessageTypes.Error && o.State != MessageStates.Delivered).ToList();
                if (errors.Count == 0)
                {
                    return;
                }
                try
                {
                    var messageText = string.Empty;
                    // Only the plural text receives the count: three pending errors give
                    // thereAreMessages with count 3, while one error gives the singular text.
                    if (errors.Count > 1)
                    {
                        messageText = TranslateHelper.Translate("messages.thereAreMessages", data: new { count = errors.Count });
                    }
                    else
                    {
                        messageText = TranslateHelper.Translate("messages.thereIsAMessage");
                    }
                    // A client is built from the configured API key on every run, and the note
                    // goes to the BroadcastTo address. The push is awaited synchronously so its
                    // failure lands in the catch below.
                    var client = new PushBulletClient(_configurationService.Configuration.Integrations.Pushbullet.ApiKey);
                    var pushNoteRequest = new PushNoteRequest
                    {
                        Email = _configurationService.Configuration.Integrations.Pushbullet.BroadcastTo,
                        Body = messageText,
                        Title = TranslateHelper.Translate("messages.error")
                    };
                    var note = client.PushNote(pushNoteRequest).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // Push failures are only logged, not broadcast, so a failing Pushbullet setup
                    // does not add further error messages.
                    _log.Error(ex);
                }
            }
        }
        [DisableConcurrentExecution(0)]
        [AutomaticRetry(Attempts = 0)]
        public void NotifyProposedDownloads()
        {
            if (_configurationService.Configuration.Integrations.Pushbullet.Enabled)
            {
                // Proposed downloads that are not Hidden count as pending. Nothing here marks them
                // as notified, so each run repeats the note while any stay visible.
                var proposedDownloads = _context.ProposedDownloads.Where(o => !o.Hidden).ToList();
                if (proposedDownloads.Count == 0)
                {
                    return;
                }
                try
                {
                    var messageText = string.Empty;
                    // Neither text includes the number of downloads.
                    if (proposedDownloads.Count > 1)
                    {
                        messageText = TranslateHelper.Translate("messages.thereAreProposedDownloads");
                    }
                    else
                    {
                        messageText = TranslateHelper.Translate("messages.thereIsAProposedDownload");
                    }
                    var client = new PushBulletClient(_configurationService.Configuration.Integrations.Pushbullet.ApiKey);
                    var pushNoteRequest = new PushNoteRequest
                    {
                        Email = _configurationService.Configuration.Integrations.Pushbullet.BroadcastTo,
                        Body = messageText,
                        Title = TranslateHelper.Translate("messages.proposedDownloads")
                    };
                    var note = client.PushNote(pushNoteRequest).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
            }
        }
    }
}
