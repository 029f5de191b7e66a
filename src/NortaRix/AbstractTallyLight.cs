/*
 * Defines the connection states a light controller reports and the abstract base that every
 * controller derives from. Subclasses implement connecting, sending raw buffers or per-light
 * states, and teardown, and they announce each status change by calling OnCallback, which raises
 * StatusChanged.
 */
using System;

namespace NortaRix {
    /// <summary>
    /// 提示灯连接状态
    /// </summary>
    public enum TallyLightConnectStatus {
        Connecting,
        Connected,
        WriteError,
        ConnectError,
        Closed
    }

    /// <summary>
    /// 提示灯控制器基类
    /// </summary>
    public abstract class AbstractTallyLight {
        /// <summary>
        /// 连接状态变更事件
        /// </summary>
        public event EventHandler<TallyLightEventArgs> StatusChanged;

        protected void OnCallback(TallyLightEventArgs e) {
            // With no subscriber the event is null and ?. skips the call, so a subclass may report
            // a status before anyone listens.
            this.StatusChanged?.Invoke(this, e);
        }

        public abstract void SendStartupData();
        public abstract void Init();
        public abstract void Send(byte[] buffer);
        public abstract void Send(int tallyLightNumber, int state);
        public abstract void Send(int[] tallyLightNumbers, int[] states);
        public abstract void Send(int pinNumber);
        public abstract void Destory();
        public abstract string GetName();
        public abstract TallyLightConnectStatus GetConnectStatus();
        public abstract bool IsConnected();
    }
}
