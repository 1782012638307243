using System;
using System.Runtime.InteropServices;
using torneTec.Common.Keyboard;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Class containing the implementation of IKeyboardContext.
    /// </summary>
    public class KeyboardContext : IKeyboardContext, IDisposable
    {
        private string keyboardContextId;
        private IKeyboardContext parentKeyboardContext;


        /// <summary>
        /// Releases the unmanaged resources allocated when the COM server was created.
        /// </summary>
        public void Dispose()
        {
            // Only a COM-backed parent context is released; a managed parent is simply kept.
            if (this.parentKeyboardContext == null || !Marshal.IsComObject(this.parentKeyboardContext))
            {
                return;
            }

            int refCount = Marshal.ReleaseComObject(this.parentKeyboardContext);
            // Releases repeatedly until the returned count is 1 or lower, so reference counts
            // taken elsewhere on this wrapper are also given up.
            while (refCount > 1)
            {
                refCount = Marshal.ReleaseComObject(this.parentKeyboardContext);
            }

            // Cleared so a second Dispose returns early instead of releasing again.
            this.parentKeyboardContext = null;
        }


        /// <summary>
        /// Retrieves the keyboard context ID.
        /// </summary>
        /// <param name="contextString">The ID string for the keyboard context.</param>
        public void GetContextID(out string contextString)
        {
            contextString = keyboardContextId;
        }


        /// <summary>
        /// Gets the parent IKeyboardContext if this element exists.
        /// </summary>
        /// <returns>Returns an IKeyboardContext if the parent exists, otherwise it returns null.</returns>
        public IKeyboardContext GetParent()
        {
            return parentKeyboardContext;
        }


        /// <summary>
        /// Retrieves the parent keyboard context.
        /// </summary>
        /// <param name="parentContext">Reference to the returned interface pointer. This is null if the current keyboard context has no parent keyboard context.</param>
        public void GetParent(out IKeyboardContext parentContext)
        {
            parentContext = parentKeyboardContext;
        }


        /// <summary>
        /// Sets the KeyboardContext token (the ID of this keyboard context).
        /// </summary>
        /// <param name="contextId">Identifier of the keyboard context.</param>
        public void SetContextID(string contextId)
        {
            keyboardContextId = contextId;
        }


        /// <summary>
        /// Sets the parent's keyboard context.
        /// </summary>
        /// <param name="keyboardContext">Pointer to the parent's keyboard context.</param>
        public void SetParent(IKeyboardContext keyboardContext)
        {
            parentKeyboardContext = keyboardContext;
        }
    }
}
