/*
 * Adapts IVFSProcessorHandlerEx callbacks to events, so code walking a virtual file system can
 * subscribe delegates for entering a directory, each file and leaving a directory, instead of
 * writing a handler class. Subscribing and unsubscribing are synchronized on the instance. A
 * settable flag lets a subscriber ask the walk to stop.
 */
using System;
using System.Security;
using System.Runtime.CompilerServices;

namespace DaldeVia.IO.Utils.VFS
{
    public class BaseVFSProcessorHandler : MarshalByRefObject, IVFSProcessorHandlerEx
    {
        private Event_OnHandleDirectory _HandleDirectory;
        public event Event_OnHandleDirectory HandleDirectory
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _HandleDirectory += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _HandleDirectory -= value; }
        }
        private Event_OnHandleFile _HandleFile;
        public event Event_OnHandleFile HandleFile
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _HandleFile += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _HandleFile -= value; }
        }
        private Event_OnHandleLeaveDirectory _HandleLeaveDirectory;
        public event Event_OnHandleLeaveDirectory HandleLeaveDirectory
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _HandleLeaveDirectory += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _HandleLeaveDirectory -= value; }
        }

        /// <summary>
        /// With no subscriber, both files and subdirectories are processed. With several
        /// subscribers, the out values come from the last delegate invoked.
        /// </summary>
        public virtual void OnHandleDirectory(IVFSDirectory[] parent_tree, IVFSDirectory obj, out Boolean do_process_files, out Boolean do_process_dirs)
        {
            if (_HandleDirectory != null)
                _HandleDirectory(parent_tree, obj, out do_process_files, out do_process_dirs);
            else
            {
                do_process_dirs = do_process_files = true;
            }
        }

        /// <summary>
        /// File callbacks are dropped when nobody has subscribed.
        /// </summary>
        public virtual void OnHandleFile(IVFSDirectory[] parent_tree, IVFSFile obj)
        {
            if (_HandleFile != null)
                _HandleFile(parent_tree, obj);
        }

        public virtual void OnHandleLeaveDirectory(IVFSDirectory[] parent_tree, IVFSDirectory obj)
        {
            if (_HandleLeaveDirectory != null)
                _HandleLeaveDirectory(parent_tree, obj);
        }

        /// <summary>
        /// PropertyCancelEnumeration, which subscribers such as FindDll set, and the read-only
        /// CancelEnumeration both read this one field.
        /// </summary>
        private bool cancelEnumeration = false;

        public virtual Boolean PropertyCancelEnumeration
        {
            get
            {
                return cancelEnumeration;
            }
            set
            {
                cancelEnumeration = value;
            }
        }

        public virtual Boolean CancelEnumeration
        {
            get
            {
                return cancelEnumeration;
            }
        }
    }
}
