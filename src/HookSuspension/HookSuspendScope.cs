/*
 * Temporarily detaches every DevExpress hook controller registered for the current thread while a
 * large batch of messages (at least 1000) is handled, then re-attaches them when the returned
 * scope is disposed. A thread-static depth counter lets scopes nest, and only the outermost scope
 * actually removes and restores controllers.
 */
using DevExpress.Utils.Win.Hook;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace HookSuspension {
    internal sealed class HookSuspendScope : IDisposable {
        private static readonly ILogger logger;
        [ThreadStatic]
        private static int suspendDepth;
        private readonly HookManager hookManager;
        /// <summary>
        /// Controllers taken off by this scope, to be re-added on Dispose; null for nested scopes.
        /// </summary>
        private readonly IList<IHookController> removedControllers;
        private bool disposed;
        
        /// <summary>
        /// 초기화
        /// </summary>
        private HookSuspendScope(HookManager manager, IList<IHookController> controllers) {
            // 초기화
            hookManager = manager;
            removedControllers = controllers;
        }
        
        /// <summary>
        /// 현재 스레드의 후크 컨트롤러를 잠시 해제
        /// </summary>
        public static IDisposable Suspend(int messageCount) {
            // Counts below 1000 skip suspension and return null, so callers must tolerate a null
            // scope.
            if (messageCount < 1000) {
                return null;
            }
            suspendDepth++;
            // For a nested call, the returned scope has no manager, so its Dispose only lowers the
            // depth. Example: the second call raises depth to 2, and its Dispose returns it to 1
            // while the controllers stay removed.
            if (suspendDepth > 1) {
                return new HookSuspendScope(null, null);
            }
            HookManager manager = HookManager.DefaultManager;
            List<IHookController> removed = new List<IHookController>();
            try {
                // With no hook info for this thread, the increment is undone and null is returned.
                if (!manager.HookHash.TryGetValue(HookManager.CurrentThread, out HookInfo hookInfo)) {
                    suspendDepth--;
                    return null;
                }
                // A copy is iterated so that removing controllers does not change the collection
                // being enumerated.
                foreach (IHookController controller in new List<IHookController>(hookInfo.HookControllers)) {
                    manager.RemoveController(controller);
                    removed.Add(controller);
                }
                return new HookSuspendScope(manager, removed);
            } catch (Exception ex) {
                // Controllers already removed are put back and the depth is undone, so a failed
                // suspension leaves the state unchanged.
                RestoreControllers(manager, removed);
                suspendDepth--;
                logger.LogWarning(ex, "DevExpress hook manager를 잠시 해제하지 못했습니다.");
                return null;
            }
        }
        
        /// <summary>
        /// 리소스 정리
        /// </summary>
        public void Dispose() {
            // Makes Dispose idempotent; without this, a repeated call would decrement the depth
            // twice.
            if (disposed) {
                return;
            }
            disposed = true;
            try {
                RestoreControllers(hookManager, removedControllers);
            } finally {
                suspendDepth--;
            }
        }
        
        /// <summary>
        /// 후크 컨트롤러 복원
        /// </summary>
        private static void RestoreControllers(HookManager manager, IEnumerable<IHookController> controllers) {
            if (manager == null || controllers == null) {
                return;
            }
            foreach (IHookController controller in controllers) {
                try {
                    // Each controller is restored independently, so one failure is logged and the
                    // rest are still added.
                    manager.AddController(controller);
                } catch (Exception ex) {
                    logger.LogError(ex, "DevExpress hook manager를 복원하지 못했습니다.");
                }
            }
        }
        static HookSuspendScope() {
            logger = PELDEBEX.Utils.Common.AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        }
    }
}
