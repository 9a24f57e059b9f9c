using System;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using Telbetec.Utils;
using Telbetec.FiStore.FiStoreProv;

namespace Telbetec.FiStore.PrinterChannel
{
    /// <summary>
    /// Клас IPrintChannel для роботи з пристроями по послідовному порту (RS232)
    /// </summary>
    public sealed class PrintChannel : IPrintChannel, IDisposable
    {
        // Текст який додається доо всіх повідомлень.
        private const string c_PacketTrailer = "\n";

        // Період у мілісекундах опитування статуса принтера.
        private const int c_RefreshTime = 10;

        // Інформація для logger
        private IDataCommLogMsg m_MyLog = LogFactory.CreateDataCommLog("FP_LinkLayer");

        // За скільки до таймоута попередити про нього.
        private readonly int r_ExtendTimeOut;

        /// <summary>
        /// Повертає ім’я cfg-файлу
        /// </summary>
        private static string GetConfigFileName()
        {
            // Swaps the last three characters of the assembly path for "cfg", so "Driver.dll"
            // becomes "Driver.cfg". This assumes a three-letter extension.
            string res = Assembly.GetExecutingAssembly().Location;
            res = res.Substring(0, res.Length - 3) + "cfg";
            return res;
        }

        /// <summary>
        /// Клас Приймач даних з COM порту.
        /// </summary>
        public SerialPort m_SerialPort = null;
        // Подія спрацьовує коли є дані в порту.
        private AutoResetEvent m_PortReceivedDataEvent = null;
        // Тред отримання даних з порту.
        private Thread m_DataReceivedThread = null;
        // Прапорець активності треду.
        private bool m_bActiveDataReceivedThread = true;
        // Інтерфейс для звязку з принтер командером.
        IPrintChannelNote m_Commander = null;

        // з моменту часу> TimeOutTicks - треба повідомити про невідповідь принтера
        long m_TimeOutTicks = 0;

        /// <summary>
        /// Used as the lock object for open, close and the vanish check; each channel has its own.
        /// </summary>
        private readonly object m_LockState = new object();

        // Блокування доступу до буфера зчитаних даних.
        private readonly object m_PacketLock = new object();

        // Буфер для зчитаних даних.
        private string m_ReadedPacket = null;

        private string m_PortName = null;

        #region IPrintChannel Members

        /// <summary>
        /// The port name "*" is a placeholder until Open() sets a real COMn. ExtendTimeOut defaults
        /// to 0 when the config file is missing or unreadable.
        /// </summary>
        public PrintChannel(Encoding f_Encoding )
        {
            m_Commander = null;

            m_SerialPort = new SerialPort();
            m_SerialPort.PortName = "*";

            // 16.12.09
            m_SerialPort.Encoding = f_Encoding;

            m_PortReceivedDataEvent = new AutoResetEvent(false);

            r_ExtendTimeOut = 0;

            try
            {
                using StreamReader sr = new StreamReader(GetConfigFileName());
                // The loop has no exit condition. It ends only when ReadLine returns null at end
                // of file and Split throws, or when int.Parse throws. Both cases are swallowed by
                // the catch, so a bad value stops the parsing but keeps any earlier one; leaving
                // the block disposes the reader either way.
                while (true)
                {
                    string LineData = sr.ReadLine();
                    string[] Item = LineData.Split('=');
                    if (Item.Length == 2)
                        if (Item[0].Equals("ExtendTimeOut", StringComparison.InvariantCultureIgnoreCase))
                            r_ExtendTimeOut = int.Parse(Item[1]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch { }
            // This also signals the service loop to exit. The 30 ms wait gives it up to three 10
            // ms polling rounds to notice before the fields are nulled.
            m_bActiveDataReceivedThread = false;
            AutoResetEvent Wait = new AutoResetEvent(false);
            Wait.WaitOne(30, false);

            m_SerialPort = null;
            m_PortReceivedDataEvent = null;

            UnadviseCommander();
            ((IDisposable)m_MyLog).Dispose();
        }


        /// <summary>
        /// Задати Обработчики сообщений от ККМ(принтера)
        /// </summary>
        /// <param name="Commander">Обработчики сообщений  от ККМ(принтера)</param>
        public void AdviseCommander(IPrintChannelNote Commander)
        {
            m_Commander = Commander;
        }


        /// <summary>
        /// Удалить Обработчики сообщений от ККМ(принтера)
        /// </summary>
        public void UnadviseCommander()
        {
            m_Commander = null;
        }

        /// <summary>
        /// Відкриває послідовний порт 
        /// </summary>
        public PrintChannelExcept Open(string PortName)
        {
            lock (m_LockState)
            {
                LastException = null;

                // Якщо порт не заданий взагалі.
                if (m_SerialPort == null)
                    return PrintChannelExcept.SerialPortNotCreated;

                // Якщо порт відкритий, те відкривати його не потрібно.
                if (m_SerialPort.IsOpen)
                    return PrintChannelExcept.PortAlreadyOpened;

                // Задаємо ім'я порту з види: COM#, де # - номер порту.
                PortName = PortName.ToUpper();

                // Accepts only "COM" followed by a number that fits in a byte, 0 to 255. For
                // example "com7" becomes "COM7" and is valid, while "COM256" and "COMX" are
                // rejected.
                if (!PortName.StartsWith("COM"))
                    return PrintChannelExcept.PortParameterIncorrect;
                if (PortName.Length < 4)
                    return PrintChannelExcept.PortParameterIncorrect;

                try
                {
                    byte.Parse(PortName.Substring(3));
                }
                catch(Exception ee)
                {
                    LastException = ee;
                    m_MyLog.ConnectionError(m_SerialPort, ee);

                    return PrintChannelExcept.PortParameterIncorrect;
                }
                
                // Встановлюємо параметри що потрібні для роботи REVO.
                m_SerialPort.PortName = PortName;
                m_SerialPort.BaudRate = 38400;
                m_SerialPort.StopBits = StopBits.One;
                m_SerialPort.DataBits = 8;
                m_SerialPort.Parity = Parity.None;

                try
                {
                    // Видаляємо попередній обробник (при минулому відкриті) отримання даних.
                    m_SerialPort.DataReceived -= DataReceived;
                }
                catch { }

                // Запускаємо тред отримання даних з порту.
                try 
                {
                    // The reader thread starts before the port is opened. Until IsOpen becomes
                    // true, it just polls. If Open() then fails, the thread keeps running until
                    // Close() or Dispose().
                    m_ReadedPacket = "";
                    m_DataReceivedThread = new Thread(ServiceLoop);

                    m_bActiveDataReceivedThread = true;
                    m_DataReceivedThread.Start();
                }
                catch (Exception ee)
                {
                    LastException = ee;
                    m_MyLog.ConnectionError(m_SerialPort, ee);

                    return PrintChannelExcept.TreadNotStarted;
                }        

                // Відкриваємо COM порт.
                try
                {
                    m_SerialPort.Open();
                    if (!m_SerialPort.IsOpen) 
                        return PrintChannelExcept.PortNotOpened;

                    m_MyLog.Connect(m_SerialPort);
                }
                catch (Exception ee)
                {
                    LastException = ee;
                    m_MyLog.ConnectionError(m_SerialPort, ee);
                    return PrintChannelExcept.PortNotOpened;
                }  

                // Встановлюємо обробник отримання даних у COM порті.
                try 
                {
                    m_SerialPort.DataReceived += DataReceived;

                    // Запам’ятати ім’я відкритого порта
                    if ((!string.IsNullOrEmpty(PortName)) && ComPortExists(PortName))
                    {
                        m_PortName = PortName;
                    }
                    else
                    {
                        m_PortName = null;
                    }

                    return PrintChannelExcept.Success;
                } catch (Exception ee)
                {
                    LastException = ee;
                    m_MyLog.ConnectionError(m_SerialPort, ee);

                    return PrintChannelExcept.PortNotOpened;
                }
            }
        }


        /// <summary>
        /// Закриває послідовний порт
        /// </summary>
        public PrintChannelExcept Close()
        {
            try
            {
                m_bActiveDataReceivedThread = false;
                if (m_DataReceivedThread != null)
                {
                    // Waits 50 ms for the reader loop to finish, then aborts it. The loop polls
                    // every 10 ms, so a normal exit fits well inside that window.
                    if (m_DataReceivedThread.Join(50) == false)
                        m_DataReceivedThread.Abort();
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                m_MyLog.ConnectionError(m_SerialPort, ex);
            }

            m_MyLog.Disconnect(m_SerialPort);
            lock (m_LockState)
            {
                LastException = null;

                // Clearing the name first stops the service loop's vanish check from closing the
                // port a second time while this close is in progress.
                m_PortName = null;

                if (!IsOpened) return PrintChannelExcept.PortAlreadyClosed;

                m_ReadedPacket = "";

                if (SafePortClose("Close()"))
                    return PrintChannelExcept.Success;
            }

            return PrintChannelExcept.PortNotOpened;
        }


        /// <summary>
        /// Стан порту: Відкритий (true)/Закритий (false)
        /// </summary>
        public bool IsOpened 
        {
            get
            {
                if (m_SerialPort == null) 
                    return false;
                return m_SerialPort.IsOpen;
            }
        }

        /// <summary>
        /// Получить Буфер ответы принтера
        /// </summary>
        /// <param name="Data">Буфер ответов принтера</param>
        /// <returns>PrintChannelExcept</returns>
        public PrintChannelExcept Read(out string Data)
        {
            Data = null;
            if (m_SerialPort == null)
                return PrintChannelExcept.SerialPortNotCreated;

            if (!m_SerialPort.IsOpen)
                return PrintChannelExcept.PortAlreadyClosed;

            // Checked outside the lock. If nothing has been buffered yet, bytes still waiting in
            // the driver are not pulled in here and ReadedPacketEmpty is returned.
            if (string.IsNullOrEmpty(m_ReadedPacket))
                return PrintChannelExcept.ReadedPacketEmpty;

            lock (m_PacketLock)
            {
                if (m_SerialPort.BytesToRead > 0)
                {
                    string PacketPart = m_SerialPort.ReadExisting();
                    m_ReadedPacket += PacketPart;
                }

                // A reply counts as complete only when the accumulated text ends with "\n".
                // Partial data stays buffered for the next call.
                if (m_ReadedPacket.EndsWith(c_PacketTrailer))
                {
                    m_MyLog.ReadedData(m_SerialPort, m_ReadedPacket, true);

                    // Перекладываем данные в выходной параметр.
                    Data = m_ReadedPacket;
                    m_ReadedPacket = "";
                    return PrintChannelExcept.Success;
                }
            }

            m_MyLog.ReadError(m_SerialPort, "NotFinished");
            return PrintChannelExcept.ReadedPacketNotFinished;
        }

        /// <summary>
        /// Метод Передачи данных в ККМ(принтер)
        /// </summary>
        /// <param name="Data">Данные для передачи</param>
        /// <param name="TimeOut">Время ожидания ответа на команду</param>
        /// <returns>PrintChannelExcept</returns>
        public PrintChannelExcept Write(string Data, int TimeOut)
        {
            LastException = null;

            // 30.08.13 - Перехват для ловли ExceptionReadTimeout ---
            try
            {
                m_MyLog.SendStart(m_SerialPort);

                if (m_SerialPort == null)
                    return PrintChannelExcept.SerialPortNotCreated;

                if (!m_SerialPort.IsOpen)
                    return PrintChannelExcept.PortAlreadyClosed;

                if (Data == null)
                    return PrintChannelExcept.PortParameterIncorrect;

                // Every command must already end with the trailer. A missing "\n" is rejected
                // rather than appended.
                if (!Data.EndsWith(c_PacketTrailer))
                    return PrintChannelExcept.PortParameterIncorrect;

                // Writing requires a live reader thread, because only that thread raises
                // OutputCompleted and OutputTimeOut for the reply.
                if (m_bActiveDataReceivedThread == false)
                    return PrintChannelExcept.TreadNotStarted;

                if (m_DataReceivedThread.IsAlive == false)
                    return PrintChannelExcept.TreadNotStarted;

                try
                {
                    m_MyLog.SendData(m_SerialPort, Data, false);
                    m_SerialPort.Write(Data);

                    if (TimeOut > 0)
                    {
                        // The deadline is the timeout plus the configured extension, as absolute
                        // ticks. For example, TimeOut 2000 with ExtendTimeOut 500 sets the
                        // deadline 2.5 s from now. A TimeOut of 0 or less leaves any earlier
                        // deadline unchanged.
                        m_TimeOutTicks = DateTime.Now.AddMilliseconds(TimeOut + r_ExtendTimeOut).Ticks;
                    }

                    return PrintChannelExcept.Success;
                }
                catch(Exception ee)
                {
                    // A failed write means no reply will come, so any pending timeout is
                    // cancelled.
                    m_TimeOutTicks = 0;

                    LastException = ee;
                    m_MyLog.SendError(m_SerialPort, ee);

                    return PrintChannelExcept.WriteError;
                }
            }
            finally
            {
                m_MyLog.SendEnd(m_SerialPort);
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Последний Exception.
        /// </summary>
        public Exception LastException { get; private set; }

        /// <summary>
        /// Обробник події отримання даних з порту.
        /// </summary>
        private void DataReceived (object Sender, SerialDataReceivedEventArgs ReceivedData)
        {
            // Подаємо ознаку спрацювання події: отримання даних з порту.
            m_PortReceivedDataEvent.Set();
        }

        /// <summary>
        /// Обработчик потока получения данных:
        /// 1. Чтение информации с порта,
        /// 2. Контролирует завершение передачи - в конце есть 10(0x0A)
        /// 3. Переводит информацию из массива Byte в массив Char,
        /// 4. Складывает данные в буфер ReadedPacket.
        /// </summary>
        private void ServiceLoop()
        {
            try
            {
                // Цикл работает бесконечно пока не закроется класс.
                while (m_bActiveDataReceivedThread)
                {
                    // Формуємо задержку: чекання на спрацювання події: запустити роботу циклу.
                    if (m_PortReceivedDataEvent != null)
                        m_PortReceivedDataEvent.WaitOne(c_RefreshTime, false);
                    else
                        Thread.Sleep(c_RefreshTime);

                    if (m_SerialPort == null) 
                        break;

                    if (m_SerialPort.IsOpen)
                    {
                        // Если есть ошибка порта - закрываем порт и выходим из цикла.
                        // В том числе, если порт пропал из списка COM-портов.
                        if (IsSerialPortError()) break;

                        if (m_SerialPort.BytesToRead > 0)
                        {
                            lock (m_PacketLock)
                            {
                                // now get all the received bytes; read inside the lock, so a chunk
                                // that Read() takes meanwhile is not appended out of order
                                m_ReadedPacket += m_SerialPort.ReadExisting();
                                // A trailing "\n" marks the whole reply. The deadline is cleared
                                // so no timeout follows a completed reply. The buffer is kept
                                // until Read() takes it.
                                if (m_ReadedPacket.EndsWith(c_PacketTrailer))
                                {
                                    m_TimeOutTicks = 0;
                                    if (m_Commander != null)
                                        m_Commander.NotifyComPortEvent(ComPortEventType.OutputCompleted);
                                }
                            }
                        }

                        // Контролюємо таймаут.
                        if (m_TimeOutTicks > 0)
                        {
                            // OutputTimeOut fires once per command, because the deadline is reset
                            // to zero right after.
                            if (DateTime.Now.Ticks > m_TimeOutTicks)
                            {
                                m_TimeOutTicks = 0;
                                if (m_Commander != null)
                                    m_Commander.NotifyComPortEvent(ComPortEventType.OutputTimeOut);
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                // On an unexpected error, a waiting commander is still told the reply timed out,
                // before the port is closed.
                if (m_TimeOutTicks > 0 && m_Commander != null)
                    m_Commander.NotifyComPortEvent(ComPortEventType.OutputTimeOut);

                m_TimeOutTicks = 0;

                m_MyLog.ConnectionError(m_SerialPort, "{1}: {0}", ee.ToString(), "ServiceLoop().catch.1");

                try
                {
                    // If the close fails, a new unopened SerialPort is put in place, so later
                    // IsOpened and Write calls report closed instead of using the broken port.
                    if (!SafePortClose("ServiceLoop(): catch (" + ee.Message + ")"))
                        m_SerialPort = new SerialPort();
                }
                catch (Exception ex)
                {
                    m_MyLog.ConnectionError(m_SerialPort, "{1}: {0}", ex.ToString(), "ServiceLoop().catch.2");
                }
            }

            m_bActiveDataReceivedThread = false;
        }

        #endregion

        #region Internal

        /// <summary>
        /// Тест на предмет - исчез виртуальный COM порт.
        /// </summary>
        static private bool ComPortExists(string f_PortName)
        {
            string[] serialPorts = SerialPort.GetPortNames();
            foreach (string CommPortName in serialPorts)
            {
                if (string.IsNullOrEmpty(CommPortName)) continue;

                // Matches by equality, so "COM1" is not reported as present when only "COM10"
                // exists.
                if (CommPortName.Equals(f_PortName)) return true;
            }

            return false;
        }

        /// <summary>
        /// Пропал ли из списка СОМ-порт
        /// </summary>
        /// <returns>Serial Port error</returns>
        private bool IsSerialPortError()
        {
            bool bRes = false;

            lock (m_LockState)
            {
                // Перевірка, чи існує зарегистрований порт.
                if ((string.IsNullOrEmpty(m_PortName)))
                    bRes = false;
                else if (ComPortExists(m_PortName))
                    // СОМ-Порт присутній в списку портів
                    bRes = false;
                else
                {
                    // The port has vanished, so a pending reply can never arrive. Report it as a
                    // timeout before the deadline is cleared.
                    if (m_TimeOutTicks > 0 && m_Commander != null)
                        m_Commander.NotifyComPortEvent(ComPortEventType.OutputTimeOut);

                    m_TimeOutTicks = 0;

                    if (m_SerialPort == null)
                    {
                        bRes = true;
                    }
                    else 
                    {
                        // If the close fails, a fresh unopened SerialPort replaces the old one, so
                        // m_SerialPort is never null afterwards. Either way the caller gets true
                        // and the service loop stops.
                        if (!SafePortClose("IsSerialPortError(COM_PORT_LIST_TEST)"))
                            m_SerialPort = new SerialPort();

                        bRes = true;
                    }
                }
            }
            return bRes;
        }

        /// <summary>
        /// Закриваємо COM порт
        /// </summary>
        private bool SafePortClose(string f_CloseFunctionName)
        {
            if (m_SerialPort == null) return false;

            try
            {
                m_SerialPort.DataReceived -= DataReceived;
            }
            catch (Exception ee)
            {
                LastException = ee;
                m_MyLog.ConnectionError(m_SerialPort, ee);
            }

            bool bFailed = false;

            Stream stream = m_SerialPort.BaseStream;

            if (m_SerialPort.IsOpen && (stream != null))
            {
                try
                {
                    // This keeps the stream's finalizer from running later on the finalizer
                    // thread. When a virtual port has already vanished, that late close could
                    // throw. Any exception here is logged and only marks the result as failed.
                    GC.SuppressFinalize(stream);
                }
                catch (Exception ee)
                {
                    bFailed = true;
                    LastException = ee;
                    m_MyLog.ConnectionError(m_SerialPort, ee);
                }

                try
                {
                    stream.Close();
                }
                catch (Exception ee)
                {
                    bFailed = true;
                    LastException = ee;
                    m_MyLog.ConnectionError(m_SerialPort, ee);
                }
            }

            try
            {
                m_SerialPort.Close();
            }
            catch (Exception ee)
            {
                bFailed = true;

                LastException = ee;
                m_MyLog.ConnectionError(m_SerialPort, ee);
            }

            // 22.03.13 - OutputTimeOut
            if (m_TimeOutTicks > 0 && m_Commander != null)
                m_Commander.NotifyComPortEvent(ComPortEventType.OutputTimeOut);

            m_TimeOutTicks = 0;

            return (!bFailed);
        }
        #endregion

    }
}
