/*
 * Each extension enters the lock first and returns a LockExit holding the matching exit method, so
 * a using block releases exactly the mode it entered. If entering throws, no scope is returned and
 * nothing is exited.
 */
using System;
using System.Threading;

namespace Lantedor.VideoSurveillance.Common
{
    /// <summary>
    /// Lock scopes for using blocks: each enters the lock and exits it on Dispose.
    /// </summary>
    public static class ReaderWriterLockSlimExtensions
    {
        public static IDisposable ReadLock(this ReaderWriterLockSlim readWriteLock)
        {
            readWriteLock.EnterReadLock();
            return new LockExit(readWriteLock.ExitReadLock);
        }

        public static IDisposable WriteLock(this ReaderWriterLockSlim readWriteLock)
        {
            readWriteLock.EnterWriteLock();
            return new LockExit(readWriteLock.ExitWriteLock);
        }

        /// <summary>
        /// This scope releases only the upgradeable mode, so a write lock taken inside it must be
        /// exited before the scope ends.
        /// </summary>
        public static IDisposable UpgradeableReadLock(this ReaderWriterLockSlim readWriteLock)
        {
            readWriteLock.EnterUpgradeableReadLock();
            return new LockExit(readWriteLock.ExitUpgradeableReadLock);
        }

        private class LockExit : IDisposable
        {
            private readonly Action m_exit;

            public LockExit(Action exit)
            {
                m_exit = exit;
            }

            public void Dispose()
            {
                m_exit();
            }
        }
    }
}
