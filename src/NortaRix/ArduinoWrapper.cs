/*
 * Drives tally lights through an Arduino running Firmata over a serial port. The public Send
 * methods turn pin on/off requests into per-port digital messages and put them in a synchronized
 * queue. A background task started by Init owns the port: it opens the port, waits for a reply to
 * a firmware query, sets the pins as outputs, then drains the queue every 100 ms or rewrites the
 * last message when the queue is idle. Changes of connection state raise the callback through the
 * status property, and failures close the port and retry after 3 seconds. Dispose sets the stop
 * flag, after which the loop writes all-off messages and closes the port.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NortaRix {
    /// <summary>
    /// 提示灯状态变更事件参数
    /// </summary>
    public class TallyLightEventArgs : EventArgs {

        /// <summary>
        /// Passed to OnCallback by the status setter, which uses the one-argument form, so ex is
        /// null there.
        /// </summary>
        public TallyLightEventArgs(TallyLightConnectStatus status, Exception ex) {
            this.state = status;
            this.ex = ex;
        }
        public TallyLightEventArgs(TallyLightConnectStatus state) : this(state, null) {
        }

        public TallyLightConnectStatus state {
            get;
            private set;
        }
        public Exception ex {
            get;
            private set;
        }
    }

    /// <summary>
    /// Firmata提示灯控制器
    /// </summary>
    public class ArduinoTallyLight : AbstractTallyLight {
        /** 端口号*/
        private string comPortName;
        /// <summary>
        /// Null means not connected: sendLoop opens a new port whenever it finds this null, and
        /// close sets it back to null.
        /// </summary>
        private SerialPort sp;
        /// <summary>
        /// Output bits for each 8-pin Firmata port, indexed by the group computed in cal; also the
        /// lock object for those updates.
        /// </summary>
        private int[] pinData;
        /// <summary>
        /// Last requested state of pins 1..maxPin, stored at flags[pin - 1]; preinstall(false)
        /// rebuilds pinData from it after a reconnect.
        /// </summary>
        private bool[] flags;
        /** 提示灯数量：引脚数量*/
        private int maxPin;
        private Task loopTask;
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Set by Dispose; sendLoop and pingpong check it to end their loops.
        /// </summary>
        private bool stop;
        /// <summary>
        /// Synchronized because callers enqueue on their own threads while the send task dequeues.
        /// </summary>
        private Queue dataQueue;

        /// <summary>
        /// 最大引脚数量
        /// </summary>
        public int MaxPin {
            get { return this.maxPin; }
        }
        /// <summary>构造函数
        /// 用于构造提示灯
        /// </summary>
        /// <param name="comPortName">端口号名称。例如: COM21等</param>
        /// <param name="maxPin">最大提示灯数量/引脚数量</param>
        public ArduinoTallyLight(string comPortName, int maxPin) {
            // Sixteen entries match the 0xf group mask in cal.
            this.pinData = new int[16];
            this.stop = false;
            this.dataQueue = Queue.Synchronized(new Queue());
            // Goes through the status setter, so the callback fires if this differs from the
            // field's default value.
            this.status = TallyLightConnectStatus.Connecting;
            this.maxPin = maxPin;
            this.comPortName = comPortName;
            this.flags = new bool[maxPin ];
        }

        /// <summary>
        /// 发送预热数据给Arduino设备
        /// 即关闭全部引脚
        /// </summary>
        public override void SendStartupData() {
            // cal rejects pin 0, so this queues off messages for pins 1 to 12 (those within
            // maxPin) and turns none on.
            this.Send(0);
        }
        /// <summary>
        /// 初始化函数，用于启动异步发送线程以及灯光控制
        /// </summary>
        public override void Init() {
            // Dispose waits on loopTask, so Init must run before Dispose.
            this.tokenSource = new CancellationTokenSource();
			// 开始执行线程任务
            this.loopTask = new Task(this.sendLoop, this.tokenSource.Token);
            this.loopTask.Start();
        }

        /// <summary>
        /// 发送控制字节数组数据
        /// </summary>
        /// <param name="buffer"></param>
        public override void Send(byte[] buffer) {
            // Written unchanged by sendAction, and it becomes lastMessage.
            this.dataQueue.Enqueue(buffer);
        }
        public override void Send(int tallyLightNumber, int state) {

        }
		/// <summary>
		/// 根据引脚列表设定引脚状态
		/// </summary>
		/// <param name="tallyLightNumbers">开启的引脚序列</param>
		/// <param name="states">目标状态集</param>
		public override void Send(int[] tallyLightNumbers, int[] states) {
            // A pin ends up on when it appears in tallyLightNumbers and off otherwise. For {3, 5}
            // with maxPin 16, pins 1 to 12 each queue one message with 3 and 5 on, and pins 13 to
            // 16 are left as they are.
            int maxPinNumber = 0;
            if (tallyLightNumbers.Length > 0) {
                maxPinNumber = tallyLightNumbers.Max();
            }
            // Index 0 and any index above maxPin make cal return null, so those iterations queue
            // nothing.
            if (maxPinNumber <= 12) {
                for (var index = 0; index < 13; ++index) {
                    Send(index, tallyLightNumbers.Contains(index));
                }
            } else {
                for (var pinIndex = 0; pinIndex <= this.maxPin; ++pinIndex) {
                    Send(pinIndex, tallyLightNumbers.Contains(pinIndex));
                }
            }
        }
        /// <summary>
        /// 按当前状态（或全部关闭）重新计算各引脚数据
        /// 全部关闭时同时加入发送队列
        /// </summary>
        /// <param name="clear">是否全部关闭</param>
        private void preinstall(bool clear) {
            // With clear set, an off message is queued for every pin; otherwise pinData is only
            // recomputed from flags and nothing is queued.
            for (var pin = 1; pin <= this.maxPin; ++pin) {
                if (clear) {
                    this.dataQueue.Enqueue(this.cal(pin, false));
                } else {
                    this.cal(pin, this.flags[pin - 1]);
                }
            }
        }
        /// <summary>
        /// 发送Firmata版本查询并等待响应
        /// 超时未响应则抛出异常
        /// </summary>
        private void pingpong() {
            // count starts at 1 and the loop breaks once it passes 20, so at most 20 queries 500
            // ms apart (about 10 seconds) go out before the exception. A stop request also ends in
            // the exception.
            var count = 1;
            while (!this.stop) {
                // Firmata SysEx report-firmware query. Any received byte counts as a reply, and
                // the content is not read.
                var buffer = new byte[3] { 0xF0, 0x79, 0xF7 };
                this.sp.Write(buffer, 0, buffer.Length);
                Thread.Sleep(500);
                if (this.sp.BytesToRead > 0) {
                    return;
                }
                if (++count > 20) {
                    break;
                }
            }
            // Caught by sendLoop, which records ConnectError and retries.
            throw new Exception("等待Firmata版本响应超时");
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        private void close() {
            if (null == this.sp) {
                return;
            }
            try {
                this.sp.Close();
            } catch (Exception ex) {
                Console.WriteLine(ex);
            } finally {
                // Runs even if Close throws, so the next loop pass reconnects.
                this.sp = null;
            }
        }
        private void queuePinModes() {
            for (var index = 1; index <= maxPin; ++index) {
                // Firmata set-pin-mode command with mode 1 (output) for each pin from 1 to maxPin.
                var buffer = new byte[3] { 0xF4, (byte)index, 0x01 };
                this.dataQueue.Enqueue(buffer);
            }
        }
        /// <summary>
        /// 发送动作-串口发送数据给Arduino
        /// </summary>
        private void sendAction() {
            // Empties the whole queue in one pass; each item's length decides how many bytes are
            // written.
            while (this.dataQueue.Count > 0) {
                // Kept so the idle loop can repeat the last message written.
                this.lastMessage = (byte[])this.dataQueue.Dequeue();
                this.sp.Write(this.lastMessage, 0, this.lastMessage.Length);
            }
        }
        /// <summary>
        /// Arduino发送线程
        /// </summary>
        private void sendLoop() {
            try {
                while (!this.stop) {
                    try {
                        if (null == this.sp) {
                            this.status = TallyLightConnectStatus.Connecting;
                            this.sp = new SerialPort(this.comPortName, 57600);

                            this.sp.Open();
                            this.pingpong();
                            // Drops anything queued while disconnected, so the pin-mode commands
                            // are written first.
                            this.dataQueue.Clear();
                            this.queuePinModes();
                            // Restores pinData from flags, so later port messages keep the states
                            // of the other pins on that port.
                            this.preinstall(false);
                            this.status = TallyLightConnectStatus.Connected;
                        }

                        // When nothing new is queued, the last message is written again on each
                        // pass, about every 100 ms.
                        if (this.dataQueue.Count == 0 && this.lastMessage!=null) {
                            this.sp.Write(this.lastMessage, 0, this.lastMessage.Length);
                        } else {
                            this.sendAction();
                        }
                        Thread.Sleep(100);
                    } catch (Exception ex) {
                        Console.WriteLine(ex.ToString());
                        // A failure after a successful connection is a WriteError; a failure
                        // during connecting is a ConnectError.
                        if (this.status == TallyLightConnectStatus.Connected) {
                            this.status = TallyLightConnectStatus.WriteError;
                        } else {
                            this.status = TallyLightConnectStatus.ConnectError;
                        }
                        this.dataQueue.Clear();
                        this.close();
                        if (!this.stop) {
                            // Waits before reopening the port, but not during shutdown.
                            Thread.Sleep(3000);
                        }
                    }
                }
            } finally {
                try {
                    // On exit, all pins are turned off if the port is still open.
                    if (this.sp != null && this.sp.IsOpen) {
                        this.preinstall(true);
                        this.sendAction();
                    }
                } catch (Exception ex) {
                    Console.WriteLine(ex);
                } finally {
                    this.close();
                    // Closed is set last, after the port has been released.
                    this.status = TallyLightConnectStatus.Closed;
                }
            }
        }

        /// <summary>
        /// 设置引脚状态并加入发送队列
        /// </summary>
        /// <param name="index"></param>
        /// <param name="flag"></param>
        private void Send(int index, bool flag) {
            // flags changes only when cal accepts the index, which keeps flags[index - 1] in
            // range.
            var buf = this.cal(index, flag);
            if (null != buf) {
                this.dataQueue.Enqueue(buf);
                this.flags[index-1] = flag;
            }
        }

        /// <summary>
        /// 设置灯开关控制
        /// </summary>
        /// <param name="index"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        private byte[] cal(int index, bool flag) {
            // Valid pins are 1..maxPin; null tells callers to queue nothing.
            if (index <= 0 || index > this.maxPin) {
                return null;
            }
            // Each port holds 8 pins: group is index / 8 and bit is 1 << (index % 8). For pin 10,
            // group = 1 and bit = 1 << 2 = 4. The 0xf mask keeps group within pinData's 16 entries.
            var group = index >> 3 & 0xf;
            var bit = 1 << (index & 0x7);

            var buffer = new byte[3];
            // Callers and the send loop both change pinData, so each change and its message are
            // made under one lock.
            lock (this.pinData) {
                if (flag) {
                    this.pinData[group] |= bit;
                } else {
                    this.pinData[group] &= ~bit;
                }
                // Firmata digital message for the port: 0x90 plus the port, then the low 7 bits
                // and bit 7. For pin 15 alone, pinData[1] = 0x80 gives 0x91, 0x00, 0x01.
                buffer[0] = (byte)(0x90 | group);
                buffer[1] = (byte)(this.pinData[group] & 0x7f);
                buffer[2] = (byte)(this.pinData[group] >> 7);
            }
            return buffer;
        }


        protected virtual void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    this.stop = true;
                    // Setting stop lets the loop finish its shutdown; this waits up to one second
                    // for it.
                    if (!this.loopTask.Wait(1000)) {
                        this.tokenSource.Cancel();
                    }
                }
            }
            this.disposed = true;
        }
        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        public override void Destory() {
            // The off messages are queued before stop is set, so the loop can write them before
            // its own all-off shutdown.
            this.SendStartupData();//预热控制器
            this.Dispose();//释放资源
        }


        public override string GetName() {
            return this.comPortName;
        }

        public override TallyLightConnectStatus GetConnectStatus() {
            return this.status;
        }
        /// <summary>
        /// 提示灯状态
        /// </summary>
        private TallyLightConnectStatus _status;
      
        private byte[] lastMessage;
        private bool disposed;    
        /// <summary>
        /// 连接状态
        /// </summary>
        private TallyLightConnectStatus status {
            get { return this._status; }
            // The callback fires only on a real change, so the repeated Connecting assignments in
            // sendLoop stay silent.
            set {
                if (this._status == value) {
                    return;
                }
                this._status = value;
                this.OnCallback(new TallyLightEventArgs(this._status));
            }
        }

        /// <summary>
        /// 判断Arduino设备是否连接
        /// </summary>
        /// <returns></returns>
        public override bool IsConnected() {
            return this.status == TallyLightConnectStatus.Connected;
        }

        public override void Send(int pinNumber) {
            // Turns on only pinNumber and turns off the other pins in the same range, like the
            // array overload. For pin 4, pins 1 to 12 each queue a message with only pin 4 on.
            if (pinNumber <= 12) {
                for (var index = 0; index < 13; ++index) {
                    Send(index, (index== pinNumber));
                }
            } else {
                for (var pinIndex = 0; pinIndex <= this.maxPin; ++pinIndex) {
                    Send(pinIndex, (pinIndex == pinNumber));
                }
            }
        }
    }
}
