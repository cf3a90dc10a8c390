/*
 * Process-wide singleton that records edit mode as the cancelled state of its current
 * CancellationTokenSource. Background work takes the current token from GetCancellationToken.
 * Entering edit mode cancels that token, and exiting swaps in a fresh source, so work started
 * afterwards runs until the next entry. A source replaced while still uncancelled is kept and
 * cancelled at the next entry, so no token handed out before that entry escapes it. Every member
 * holds the same semaphore, and the Sync variants repeat the async steps but block the calling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;


namespace PocApplication
{
    public sealed class EditMode : IDisposable
    {
        /// <summary>
        /// With the explicit static constructor below, the C# singleton pattern initializes this
        /// field lazily, just before the type is first used.
        /// </summary>
        private static readonly EditMode instance = new EditMode();

        private readonly ILogger Log = Logging.CreateLogger<EditMode>();

        /// <summary>
        /// Guards tokenSource, cancellationToken and uncancelled; every public member takes it
        /// before reading or changing them.
        /// </summary>
        private SemaphoreSlim synch = new SemaphoreSlim(1);

        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Cached Token of tokenSource; both fields are always replaced together.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// Sources that ExitEditMode replaced without their ever being cancelled. The values are
        /// used only in log messages.
        /// </summary>
        private Dictionary<CancellationTokenSource, CancellationToken> uncancelled = new();


        /// <summary>
        /// The fresh source is uncancelled, so the instance starts outside edit mode.
        /// </summary>
        private EditMode() 
        {
            tokenSource = new CancellationTokenSource();
            cancellationToken = tokenSource.Token;

            Log.Trace("Token is " + cancellationToken.GetHashCode() + " in constructor");
        }

        static EditMode()
        {

        }

        public static EditMode Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// True exactly when the current source has been cancelled. Blocks the calling thread while
        /// another member holds the semaphore.
        /// </summary>
        public bool InEditMode
        {
            get
            {
                Log.Trace("Waiting to return in edit mode flag");
                synch.Wait();
                try
                {
                    Log.Trace($"Edit mode flag is: {tokenSource.IsCancellationRequested} ({cancellationToken.GetHashCode()})");
                    return tokenSource.IsCancellationRequested;
                }
                finally
                {
                    synch.Release();
                }
            }
        }

        /// <summary>
        /// Trace example: start with source A uncancelled. A redundant Exit stores A and makes B
        /// current, and Enter then cancels both B and A and clears the store.
        /// </summary>
        public async Task EnterEditMode([System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            file = Path.GetFileName(file);
            Log.Trace($"Waiting to enter edit mode at {caller} {file} {line}");
            await synch.WaitAsync();
            try
            {
                Log.Info($"Entering edit mode at {caller} {file} {line}");
                if (tokenSource != null)
                {
                    Log.Trace($"Cancelling token {cancellationToken.GetHashCode()}");
                    // Cancel runs callbacks registered on the token synchronously while the
                    // semaphore is held, so such callbacks must not call back into this class.
                    tokenSource.Cancel();
                }
                else
                {
                    Log.Error($"Cancellation token source is null at {caller} {file} {line}");
                    // The null case rebuilds a source and cancels it at once, so the instance
                    // still reads as being in edit mode.
                    tokenSource = new CancellationTokenSource();
                    cancellationToken = tokenSource.Token;
                    tokenSource.Cancel();
                }

                foreach (var pair in uncancelled)
                {
                    Log.Trace($"Cancelling uncancelled token {pair.Value.GetHashCode()}");
                    pair.Key.Cancel();
                }
                // Cleared after cancelling so each stored source is cancelled only once.
                uncancelled.Clear();
            }
            finally
            {
                synch.Release();
            }
        }

        /// <summary>
        /// Same steps as EnterEditMode, for callers that cannot await.
        /// </summary>
        public void EnterEditModeSync([System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            file = Path.GetFileName(file);
            Log.Trace($"Waiting to enter edit mode at {caller} {file} {line}");
            synch.Wait();
            try
            {
                Log.Info($"Entering edit mode at {caller} {file} {line}");
                if (tokenSource != null)
                {
                    Log.Trace($"Cancelling token {cancellationToken.GetHashCode()}");
                    tokenSource.Cancel();
                }
                else
                {
                    Log.Error($"Cancellation token source is null at {caller} {file} {line}");
                    tokenSource = new CancellationTokenSource();
                    cancellationToken = tokenSource.Token;
                    tokenSource.Cancel();
                }

                foreach (var pair in uncancelled)
                {
                    Log.Trace($"Cancelling uncancelled token {pair.Value.GetHashCode()}");
                    pair.Key.Cancel();
                }
                uncancelled.Clear();
            }
            finally
            {
                synch.Release();
            }
        }

        public async Task ExitEditMode([System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            file = Path.GetFileName(file);
            Log.Trace($"Waiting to exit edit mode at {caller} {file} {line}");
            await synch.WaitAsync();
            try
            {
                Log.Info($"Exiting edit mode at {caller} {file} {line} ({cancellationToken.GetHashCode()})");
                // After a normal Enter, the current source is already cancelled and is simply
                // dropped. Only a source that was never cancelled, for example when Exit is called
                // twice, is kept for the next entry.
                if (!tokenSource.IsCancellationRequested)
                {
                    uncancelled.Add(tokenSource, cancellationToken);
                }
                // The new uncancelled source makes InEditMode false and gives callers of
                // GetCancellationToken a live token.
                tokenSource = new CancellationTokenSource();
                cancellationToken = tokenSource.Token;

                Log.Trace($"Cancellation token is now " + cancellationToken.GetHashCode());
            }
            finally
            {
                synch.Release();
            }
        }

        /// <summary>
        /// Same steps as ExitEditMode, blocking instead of awaiting.
        /// </summary>
        public void ExitEditModeSync([System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            file = Path.GetFileName(file);
            Log.Trace($"Waiting to exit edit mode at {caller} {file} {line}");
            synch.Wait();
            try
            {
                Log.Info($"Exiting edit mode at {caller} {file} {line} ({cancellationToken.GetHashCode()})");
                if (!tokenSource.IsCancellationRequested)
                {
                    uncancelled.Add(tokenSource, cancellationToken);
                }
                tokenSource = new CancellationTokenSource();
                cancellationToken = tokenSource.Token;

                Log.Trace($"Cancellation token is now " + cancellationToken.GetHashCode());
            }
            finally
            {
                synch.Release();
            }
        }

        /// <summary>
        /// Called during edit mode, this returns an already-cancelled token, so work given it stops
        /// at its first cancellation check.
        /// </summary>
        public CancellationToken GetCancellationToken([System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            file = Path.GetFileName(file);
            Log.Trace($"Waiting to return cancellation token to {caller} {file} {line}");
            synch.Wait();
            try
            {
                if (tokenSource != null)
                {
                    Log.Trace($"returning cancellation token {cancellationToken.GetHashCode()} to {caller} {file} {line}");
                    return cancellationToken;
                }
                else
                {
                    Log.Warn($"Edit mode cancellation token source is null. Creating new token source and returning  to {caller} {file} {line}");
                    // The rebuilt source is left uncancelled, so after this the instance reads as
                    // outside edit mode.
                    tokenSource = new CancellationTokenSource();
                    cancellationToken = tokenSource.Token;
                    return cancellationToken;
                }
            }
            finally
            {
                synch.Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the semaphore and the current source and sets both to null, so a second call
        /// does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (synch != null)
            {
                synch.Dispose();
                synch = null;
            }
            if (tokenSource != null)
            {
                tokenSource.Dispose();
                tokenSource = null;
            }
        }
    }
}
