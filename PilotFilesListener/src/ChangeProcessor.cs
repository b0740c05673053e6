/*
 * Converts the file attached to a changed object into IFC and uploads the result, reporting
 * progress through an operation record. Work for an object is queued under its id in
 * QueueByObject, and the conversion runs through the shared ConvertingQueue, whose callback
 * performs the upload. The no-file, cancelled, completed and failed outcomes each end by invoking
 * the accepting action with the changeset identity and rule id. Downloaded and converted temp
 * files are deleted when the conversion callback finishes.
 */
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using log4net;
using PilotFilesListener.Operations;
using System;
using System.IO;
using System.Linq;

namespace PilotFilesListener
{
    internal class ChangeProcessor : IChangeProcessor
    {
        /// <summary>
        /// Called with the changeset identity and rule id to acknowledge a change; Client wires it
        /// to its AcceptChange.
        /// </summary>
        private readonly Action<Guid, Guid> _changeAcceptingAction;

        private readonly ILog _logger;
        private readonly ILogOperationsManager _operationManager;
        private readonly IFilesController _filesController;
        private readonly ConvertingQueue _convertingQueue;
        private readonly QueueByObject _queueByObject = new QueueByObject();

        public ChangeProcessor(Action<Guid, Guid> changeAcceptingAction, ConvertingQueue convertingQueue, ILogOperationsManager operationManager, IFilesController filesController, ILog logger)
        {
            _changeAcceptingAction = changeAcceptingAction;
            _convertingQueue = convertingQueue;
            _operationManager = operationManager;
            _filesController = filesController;
            _logger = logger;
        }

        public void Process(DChange change, DRule rule, Guid changesetDataIdentity)
        {
            // The body runs later from the queue, so it captures change, rule and changeset
            // identity.
            _queueByObject.Enqueue(change.New.Id, () =>
            {
                // Only the file whose name equals the object's title attribute is converted; other
                // files in the snapshot are left alone.
                var file = change.New.ActualFileSnapshot.Files
                .FirstOrDefault(x => x.Name == (string)change.New.Attributes["Title 4C281306-E329-423A-AF45-7B39EC30273F"]);
                if (file == null)
                {
                    // There is nothing to convert, so the change is acknowledged at once and no
                    // operation is created.
                    _changeAcceptingAction.Invoke(changesetDataIdentity, rule.Id);
                    return;
                }

                var operation = _operationManager.CreateOperation(file.CreatorId, file.Name, change.New.Id);
                // The status then moves through Downloading, Converting, Uploading and Completed,
                // or to Cancelled or an error status.
                operation.ChangeStatus(ServerOperationStatus.Waiting);

                try
                {
                    operation.ChangeStatus(ServerOperationStatus.Downloading);
                    var path = _filesController.Download(file, operation);

                    operation.ChangeStatus(ServerOperationStatus.Converting);

                    // The callback runs when conversion finishes. Exceptions inside it are caught
                    // by its own catch, not by the outer one below.
                    _convertingQueue.Convert(path, (resultPath) =>
                    {
                        try
                        {
                            // Status is read again from the manager rather than from the local
                            // operation, so a cancel request recorded while downloading or
                            // converting stops the upload.
                            if (_operationManager.GetOperation(operation.GetOperationId()).Status == ServerOperationStatus.CancellationRequested)
                            {
                                operation.ChangeStatus(ServerOperationStatus.Cancelled);
                                _changeAcceptingAction.Invoke(changesetDataIdentity, rule.Id);
                                return;
                            }

                            operation.ChangeStatus(ServerOperationStatus.Uploading);

                            // A Create rule uploads the result as a new file named after the
                            // source with an .ifc extension, for example "house.rvt" becomes
                            // "house.ifc". Other change types add a new file version to the
                            // changed object.
                            if (rule.ChangeType == ChangeType.Create)
                            {
                                var resultFile = Path.ChangeExtension(file.Name, ".ifc");
                                _filesController.UploadNewFile(resultPath, change.New.ParentId, change.New.Id, resultFile, change.New.CreatorId);
                            }
                            else
                            {
                                _filesController.UploadNewFileVersion(resultPath, change.New);
                            }

                            operation.ChangeStatus(ServerOperationStatus.Completed);
                            _changeAcceptingAction.Invoke(changesetDataIdentity, rule.Id);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e.Message, e);
                            operation.SetErrorStatus(e);
                            _changeAcceptingAction.Invoke(changesetDataIdentity, rule.Id);
                        }
                        finally
                        {
                            // Temp files go on every path, cancel and failed upload too. Failing to
                            // delete them is ignored so that it cannot turn a finished upload into an
                            // error.
                            try
                            {
                                File.Delete(path);
                                File.Delete(resultPath);
                            }
                            catch { }
                        }
                    });
                }
                catch (Exception e)
                {
                    // Covers failures in Download and in handing the file to the converting queue.
                    _logger.Error(e.Message, e);
                    operation.SetErrorStatus(e);
                    _changeAcceptingAction.Invoke(changesetDataIdentity, rule.Id);
                }
            });
        }
    }
}
