/*
 * Tracks disposables registered while a scope is active and disposes them in reverse order when
 * the scope ends, numbering each active period with a generation counter. Begin increments the
 * generation and raises Started. End raises Ending, deactivates the scope, disposes registrations
 * newest-first while swallowing their exceptions, clears the list and raises Ended with the
 * generation that ended. Each Register returns a handle that, if disposed early, removes itself
 * from the list and disposes its value once. Renew is End followed by Begin.
 */
using System;
using System.Collections.Generic;

namespace Garrovan.Game.Client.Application.Lifetime
{
    /// <summary>
    /// Owns one layer of the client object hierarchy. Ending the scope disposes its resources in reverse
    /// registration order; every Begin starts a new generation.
    /// </summary>
    public sealed class ClientLifetimeScope : IDisposable
    {
        private readonly string name;
        private readonly List<Registration> registrations = new List<Registration>();
        private bool active;
        private uint generation;

        public ClientLifetimeScope(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Lifetime scope name is required.", nameof(name));
            }
            this.name = name;
        }

        public string Name => name;
        public bool IsActive => active;
        public uint Generation => generation;
        public int RegistrationCount => registrations.Count;

        public event Action<uint> Started;
        public event Action<uint> Ending;
        public event Action<uint> Ended;

        public void Begin()
        {
            if (active) throw new InvalidOperationException("Lifetime scope '" + name + "' is already active.");
            generation++;
            active = true;
            Started?.Invoke(generation);
        }

        public void Renew()
        {
            End();
            Begin();
        }

        public IDisposable Register(IDisposable disposable)
        {
            if (disposable == null) throw new ArgumentNullException(nameof(disposable));
            // Registering while inactive, before Begin or after End, tears the resource down on
            // the spot and returns a shared no-op handle, so nothing is left alive outside an
            // active scope.
            if (!active)
            {
                disposable.Dispose();
                return EmptyDisposable.Instance;
            }
            var registration = new Registration(this, disposable);
            registrations.Add(registration);
            return registration;
        }

        public IDisposable Register(Action teardown)
        {
            if (teardown == null) throw new ArgumentNullException(nameof(teardown));
            return Register(new ActionDisposable(teardown));
        }

        public void End()
        {
            if (!active) return;
            var endedGeneration = generation;
            Ending?.Invoke(endedGeneration);
            // Cleared after Ending fires, so a Register call from an Ending handler still joins
            // this teardown, while one made during the disposal loop is disposed immediately
            // instead of being added to the list being walked.
            active = false;
            // Newest first. DisposeFromOwner skips Remove, so the list is not shrunk under the
            // index; it is cleared in one step afterwards.
            for (var index = registrations.Count - 1; index >= 0; index--)
            {
                try
                {
                    registrations[index].DisposeFromOwner();
                }
                catch
                {
                    // Shutdown cleanup must continue through every independently owned resource.
                }
            }
            registrations.Clear();
            Ended?.Invoke(endedGeneration);
        }

        public void Dispose() => End();

        private void Remove(Registration registration)
        {
            // Matches by reference because Registration does not override Equals. A handle already
            // removed or cleared gives -1, and nothing happens.
            var index = registrations.LastIndexOf(registration);
            if (index >= 0) registrations.RemoveAt(index);
        }

        private sealed class Registration : IDisposable
        {
            private ClientLifetimeScope owner;
            private IDisposable value;
            public Registration(ClientLifetimeScope owner, IDisposable value)
            {
                this.owner = owner;
                this.value = value;
            }

            public void Dispose()
            {
                // owner becomes null after disposal by either path, so a second Dispose neither
                // searches the list nor disposes the value again.
                owner?.Remove(this);
                DisposeCore();
            }

            public void DisposeFromOwner() => DisposeCore();

            private void DisposeCore()
            {
                // Both fields are nulled before Dispose is called, so repeated or re-entrant calls
                // find nothing left to do.
                var localValue = value;
                owner = null;
                value = null;
                localValue?.Dispose();
            }
        }

        private sealed class ActionDisposable : IDisposable
        {
            private Action action;
            public ActionDisposable(Action action) { this.action = action; }
            public void Dispose()
            {
                // The action is cleared before it runs, so the teardown runs at most once even if
                // Dispose is called again.
                var localAction = action;
                action = null;
                localAction?.Invoke();
            }
        }

        private sealed class EmptyDisposable : IDisposable
        {
            public static readonly EmptyDisposable Instance = new EmptyDisposable();
            public void Dispose()
            {
            }
        }
    }
}
