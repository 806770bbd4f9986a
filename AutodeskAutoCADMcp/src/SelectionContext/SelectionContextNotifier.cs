using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.SelectionContext;
using System;
using System.Text.Json;

namespace Autodesk.AutoCAD.Mcp.SelectionContext
{
    /// <summary>
    /// Notifies the input bar (via ADP) of the active document's selection state.
    /// Tracks <see cref="Document.ImpliedSelectionChanged"/> and sends the selection
    /// context JSON to the UI on the next idle event (after commands complete).
    /// </summary>
    public static class SelectionContextNotifier
    {
        /// <summary>
        /// Only one document is subscribed at a time. Selection changes in inactive documents are
        /// never reported.
        /// </summary>
        private static Document? _subscribedDocument;
        /// <summary>
        /// This flag makes sure at most one Idle handler is attached. Any number of selection
        /// changes before the next idle produce a single send.
        /// </summary>
        private static bool _sendPending;

        /// <summary>
        /// Starts hooking into Document Manager and the current active document
        /// so the input bar always reflects the active drawing's selection.
        /// </summary>
        public static void Start()
        {
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            SubscribeToActiveDocument();
        }

        /// <summary>
        /// Stops tracking completely and removes all event subscriptions.
        /// </summary>
        public static void Stop()
        {
            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            UnsubscribeFromDocument();
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            SubscribeToActiveDocument();
        }

        private static void SubscribeToActiveDocument()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Activating the document that is already tracked does nothing. This avoids a
            // duplicate handler and a needless clear message.
            if (doc == _subscribedDocument)
                return;

            UnsubscribeFromDocument();
            // A clear is sent on every real document switch, including a switch to no document.
            // The UI then never shows the previous drawing's selection.
            SendClearSelection();

            // Active draw changed, send as current selection cleared
            if (doc != null)
            {
                doc.ImpliedSelectionChanged += OnImpliedSelectionChanged;
                _subscribedDocument = doc;
            }
        }

        private static void UnsubscribeFromDocument()
        {
            if (_subscribedDocument != null)
            {
                _subscribedDocument.ImpliedSelectionChanged -= OnImpliedSelectionChanged;
                _subscribedDocument = null;
            }
            CancelPendingNotification();
        }

        private static void OnImpliedSelectionChanged(object? sender, EventArgs e)
        {
            if (_sendPending)
                return;

            _sendPending = true;
            Application.Idle += OnIdle;
        }

        private static void OnIdle(object? sender, EventArgs e)
        {
            // The handler removes itself first, so each pending notification fires exactly once. A
            // later selection change can then queue a new one.
            Application.Idle -= OnIdle;
            _sendPending = false;
            SendSelectionContext();
        }

        private static void SendSelectionContext()
        {
            try
            {
                // The document is looked up again at idle time rather than taken from the event,
                // so the send always describes whichever document is active when it runs.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                var db = doc.Database;
                using var tr = db.TransactionManager.StartTransaction();
                var context = SelectionContextService.BuildSelectionContext(doc, db, tr);
                tr.Commit();

                var wrapper = new { productContext = context };
                string json = JsonSerializer.Serialize(wrapper);
                HostService.SendMessageToAssistantUI("productContext", json, out _);
            }
            catch (Exception)
            {
                // Silently ignore - ADP might not be ready or available
            }
        }

        /// <summary>
        /// This detaches a queued Idle handler when tracking moves to another document or stops, so
        /// a stale send cannot fire afterwards.
        /// </summary>
        private static void CancelPendingNotification()
        {
            if (_sendPending)
            {
                Application.Idle -= OnIdle;
                _sendPending = false;
            }
        }

        private static void SendClearSelection()
        {
            try
            {
                // The cleared state is built by hand with zero counts and empty arrays, not nulls,
                // so the UI gets the same shape it gets for a real selection.
                var emptyContext = new SelectionContextResult
                {
                    HasSelection = false,
                    SelectionCount = 0,
                    Summary = "No selection",
                    Groups = Array.Empty<SelectionGroup>(),
                    Handles = Array.Empty<string>()
                };
                var wrapper = new { productContext = emptyContext };
                string json = JsonSerializer.Serialize(wrapper);
                HostService.SendMessageToAssistantUI("productContext", json, out _);
            }
            catch (Exception)
            {
                // Silently ignore - ADP might not be ready or available
            }
        }
    }
}
