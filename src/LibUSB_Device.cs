using System;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Threading;



namespace LibUSB_Dll
{
    public class LibUSB_Device
    {
        #region private variables
        //LibUsb instance variables
        UsbDevice Device;
        UsbDeviceFinder UsbFinder;

        UsbEndpointReader reader;
        UsbEndpointWriter writer;
        
        UsbEndpointReader reader2;
        UsbEndpointWriter writer2;

        Thread threadRead;
        IUsbDevice wholeUsbDevice;

        private int VID_Device;
        private int PID_Device;
        private int MyDeviceNumber = -1;
        private bool status;
        private string InfoName;
        private int[] ColectionVid;
        private int[] ColectionPid;
        private string[] ColectionName;
        private int[] MyColectionVid;
        private int[] MyColectionPid;

        /*BytesAvailable variables*/
        private byte[] ThreadReadBuffer; //обязательно переинициализировать ThreadReadBuffer, когда изменится переменная CountByte
        private byte[] ThreadReadBuffer1; //обязательно переинициализировать ThreadReadBuffer, когда изменится переменная CountByte
        private byte[] ThreadBuffer;  //обязательно переинициализировать ThreadBuffer, когда изменится переменная SizeThreadBuffer
        private byte[] MyBuffer; //обязательно переинициализировать MyBuffer, когда изменится переменная SizeThreadBuffer в StartThreadRead
        private byte[] MyBuffer1; //обязательно переинициализировать MyBuffer, когда изменится переменная SizeThreadBuffer в StartThreadRead
        private byte[] MyBufferReturn;
        private int ThreadbytesRead;
        private volatile Int32 BytesRead; //Для приема данных из MyDataReceived 1-й буфер
        private volatile Int32 BytesRead1;//Для приема данных из MyDataReceived 2-й буфер
        private int ThreadTimeout;
        private int CountByte; //Количество читаемых байт из устройства в функции TreadReadData
        /// <summary>
        /// Default is 1024 * 4096 = 4,194,304 bytes.
        /// </summary>
        private int SizeThreadBuffer = 1024 * 4096; //размер общего буфера
        private volatile int BytesAvailable; //количество принятых байт
        private bool StopThread; //остановка потока в функции TreadReadData.
        private bool readBufferAvailable = true; //запуск записи данных в глобальный буфер
        private bool activBuffer1 = true;        //флаг для 1-го буфера
        private bool enableBuffer1 = true;       //включить 1-й буфер
        public int mypak;
        private byte confdev;
        /// <summary>
        /// Written by the receive path and spun on by the drain methods, so it is volatile.
        /// </summary>
        private volatile bool receiveComplete = true;
        ErrorCode ThreadError;
        #endregion
        #region Our User threads functions

         /// <summary>
        ///     Чтение USB устройства в отдельном потоке
        /// </summary>
        /// <param name="CountReadByte">количество принимаемых байт</param>
        /// <param name="timeout">таймаут</param>
        public void StartThreadRead(int CountReadByte, int timeout)
        {
            // A thread left from an earlier start is stopped and waited for first, so that two
            // threads never read into the same buffers.
            StopThreadRead();
            if (threadRead != null)
                threadRead.Join();
            // Each blocking read lands here first and is then appended to MyBuffer or MyBuffer1.
            // The size must be at least CountReadByte, because the read asks for CountByte bytes
            // at offset 0.
            ThreadReadBuffer = new byte[CountReadByte];  //Буфер размером в количество принимаемых байт за 1 прием.
            ThreadReadBuffer1 = new byte[CountReadByte];  //Буфер размером в количество принимаемых байт за 1 прием.
            ThreadBuffer = new byte[SizeThreadBuffer];   //Глобальный буфер для принятых данных.
            MyBuffer = new byte[SizeThreadBuffer];
            MyBuffer1 = new byte[SizeThreadBuffer];
            MyBufferReturn = new byte[SizeThreadBuffer];
            BytesRead = 0;
            BytesRead1 = 0;
    
            ThreadTimeout = timeout;
            CountByte = CountReadByte;
            ThreadbytesRead = 0;
            StopThread = false;

            threadRead = new System.Threading.Thread(TreadReadData);   
            threadRead.Priority = System.Threading.ThreadPriority.Highest;
            threadRead.IsBackground = true;
            threadRead.Start();
        }
        /// <summary>
        /// Only ThreadBuffer is reallocated here. MyBuffer, MyBuffer1 and MyBufferReturn pick up
        /// the new size at the next StartThreadRead or MyDataReceived call.
        /// </summary>
        public int SetSizeThreadBuffer
        {
            set
            {
                SizeThreadBuffer = value;
                ThreadBuffer = new byte[SizeThreadBuffer];   //Глобальный буфер для принятых данных.
            }
        } //размер общего буфера при работе со StartThreadRead

        /// <summary>
        ///     Остановить потока приема в устройства.
        /// </summary>
        public void StopThreadRead() 
        {
            // Only the flag is set, with no wait for the thread. The thread ends after its current
            // read returns.
            StopThread = true;
        }

        /// <summary>
        /// возвращает буффер с принятыми данными при работе с TreadReadData ()
        /// </summary>
        public byte[] GetThreadReadBuffer
        {
            get { 
                    return enableBuffer1 ? MyBuffer : MyBuffer1; 
                }
        }

        /// <summary>
        ///     возвращает количество принятых байт при работе с TreadReadData ()
        /// </summary>
        public int GetThreadBytesRead
        {
            get
            {
                // Returns the count of the buffer currently being filled, which is not the one the
                // next GetMyBuffer1 call hands back.
                if (enableBuffer1)
                    return BytesRead;
                else
                    return BytesRead1;
            }
        }

        /// <summary>
        /// возвращает количество принятых байт при работе с MyDataReceived ()
        /// </summary>
        public int GetBytesAvailable
        {
            get { return BytesAvailable; }
        }

        /// <summary>
        /// метод возвращает буффер с принятыми данными при работе с MyDataReceived ()
        /// </summary>
        /// <seealso cref="MyDataReceived"/>
        public byte[] GetMyBuffer(out int dataLenght)
        {
            // Spins with no timeout until the receive handler has moved at least one byte into
            // MyBuffer. The calling thread is held until data arrives.
            do {;} while (BytesAvailable < 1);

            // With readBufferAvailable false, OnRxEndPointData keeps data staged in MyBuffer1
            // instead of appending to MyBuffer, so MyBuffer stays still while it is copied. The
            // following spin waits out a handler call already in progress.
            readBufferAvailable = false;
            Thread.MemoryBarrier();
            do { ;} while (!receiveComplete);
            Buffer.BlockCopy(MyBuffer, 0, MyBufferReturn, 0, BytesAvailable);

            dataLenght = BytesAvailable;
            // The count is reset before appends are re-enabled, so the next append into MyBuffer
            // starts at offset 0.
            BytesAvailable = 0;    //после выгрузки быйт обнуляем общее количество принятых байт
            readBufferAvailable = true;
            return MyBufferReturn;
        }
        /// <summary>
        /// метод возвращает буфер с принятыми данными при работе с MyDataReceived ()
        /// </summary>
        /// <param name="dataLenght">Количество данных которые характерны для текущего буфера</param>
        /// <seealso cref="MyDataReceived"/>
        public byte[] GetMyBuffer1(out int dataLenght)
        {
            // Two-buffer drain for the OnRxEndPointData1 and TreadReadData paths. The flag is
            // flipped, with a full barrier, before the wait, so new data already goes to the other
            // buffer. The wait then lets any copy still running into this buffer finish before it
            // is read out. Example: with BytesRead at 3000, dataLenght is 3000, bytes 0..2999 of
            // the returned array are valid, and the next fill of MyBuffer starts at offset 0.
            if (enableBuffer1)
            { //сначала пишем в первый буфер
                enableBuffer1 = false; //включаем второй буфер
                Thread.MemoryBarrier();
                do { ;} while (!receiveComplete);
                Buffer.BlockCopy(MyBuffer, 0, MyBufferReturn, 0, BytesRead);
                dataLenght = BytesRead;  //обновляем данные в первом буфере после выгрузки их из него
                BytesRead = 0;
            }
            else
            { //потом пишем во второй
                enableBuffer1 = true; //включаем первый буфер
                Thread.MemoryBarrier();
                do { ;} while (!receiveComplete);
                Buffer.BlockCopy(MyBuffer1, 0, MyBufferReturn, 0, BytesRead1);
                dataLenght = BytesRead1; //обновляем данные во втором буфере после выгрузки их из него
                BytesRead1 = 0;
            }
            // MyBufferReturn is one shared array reused by every drain, so the caller must consume
            // or copy it before the next GetMyBuffer or GetMyBuffer1 call.
            return MyBufferReturn;
        }
       /// <summary>
       /// //устанавливаем размер буфера для приема из устройства при работе с MyDataReceived ()
       /// </summary>
        public int SetMySizeBuff
        {
            // Size of each read the event-driven reader performs. It must be set while a reader
            // exists, which means after a successful open.
            set { reader.ReadBufferSize = value; }
        }    
        //Начало или конец получения данных в MyDataReceived ()
        public bool MyDataReceivedEnabled
        {
            set { reader.DataReceivedEnabled = value; }
        }
       /// <summary>
       /// Количество подключенных USB-устройств
       /// </summary>
        public int InfoCountDevice() { return UsbDevice.AllDevices.Count(); }

       
          
        /// <summary>
        /// получить по номеру в списке имя устройства
        /// </summary>
        public string InfoNameDevice(int ListNumber)
        {
            InfoName = UsbDevice.AllDevices[ListNumber].Name.ToString();
            return InfoName;
        }

        /// <summary>
        /// получить по номеру в списке Vid устройства
        /// </summary>
        public int InfoVIDDevice(int ListNumber) { return UsbDevice.AllDevices[ListNumber].Vid; }

        /// <summary>
        /// получить по номеру в списке PID устройства
        /// </summary>
        public int InfoPIDDevice(int ListNumber) { return UsbDevice.AllDevices[ListNumber].Pid; }
        
        /// <summary>
        /// проверка на подключение устройства по номеру в списке
        /// </summary>
        public bool InfoIsAliveDevice(int ListNumber) { return UsbDevice.AllDevices[ListNumber].IsAlive; }

        /// <summary>
        /// метод заполняет массив [MyColectionVid] устройств указанного имени
        /// </summary>
        /// <param name="DeviceName">Имя устройства для сравнения</param>
        /// <param name="MyColectionVid">массив для VID устройств с указанным именем</param>
        /// <param name="MyColectionPid">массив для PID устройств с указанным именем</param>
        public void FindVidPidDeviceByName(string DeviceName, int[] MyColectionVid, int[] MyColectionPid)
         {
            // The caller supplies both arrays, and they must have room for every match or the
            // index throws. Matches are packed from index 0, slots past the last match keep their
            // old contents, and the match count is not returned.
            int DevCount = InfoCountDevice();  //количество подключенных устройств
            int j = 0;
            ColectionVid = new int[DevCount];
            ColectionPid = new int[DevCount];
            ColectionName = new string[DevCount];
           //заполняем массив VID в соответствии с польностью совпадающим именем заданного устройства
           for (int i = 0; i < DevCount ; i++)
           {
                ColectionName[i] = InfoNameDevice(i);
                ColectionVid[i] = InfoVIDDevice(i);
                ColectionPid[i] = InfoPIDDevice(i);
               

                if (ColectionName[i] == DeviceName) // если имя совпало
               {
                   MyColectionVid[j] = ColectionVid[i];
                   MyColectionPid[j] = ColectionPid[i];
                                   
                    j++;
               }

           }
         }

        /// <summary>
        /// Метод заполняет массив [MyColectionVid] устройств указанного имени
        /// </summary>
        /// <param name="DeviceName">Имя устройства для сравнения</param>
        /// <returns>Массив с VID-ми устройств</returns>
        public int[] FindVidDeviceByName(string DeviceName)
        {
            // The result has one slot per attached device, with matches packed at the front and
            // zeros after. Example: with three devices and one match, the result is [vid, 0, 0].
            int DevCount = InfoCountDevice();  //количество подключенных устройств
            int j = 0;
            ColectionVid = new int[DevCount];
            MyColectionVid = new int[DevCount];
            ColectionName = new string[DevCount];

            for (int i = 0; i < DevCount; i++)
            {
                ColectionName[i] = InfoNameDevice(i);
                ColectionVid[i] = InfoVIDDevice(i);
                if (ColectionName[i] == DeviceName) // если имя совпало
                   {
                    MyColectionVid[j] = ColectionVid[i];
                    j++;
                   }

            }
            return MyColectionVid;
        }


         /// <summary>
        /// Метод заполняет массив [MyColectionPid] устройств указанного имени
        /// </summary>
        /// <param name="DeviceName">Имя устройства для сравнения</param>
        /// <returns>Массив с PID-ми устройств</returns>
        public int[] FindPidDeviceByName(string DeviceName)
        {
            int DevCount = InfoCountDevice();  //количество подключенных устройств
            int j = 0;
            ColectionPid = new int[DevCount];
            MyColectionPid = new int[DevCount];
            ColectionName = new string[DevCount];

            for (int i = 0; i < DevCount; i++)
            {
                ColectionName[i] = InfoNameDevice(i);
                ColectionPid[i] = InfoPIDDevice(i);
                if (ColectionName[i] == DeviceName) // если имя совпало
                   {
                    MyColectionPid[j] = ColectionPid[i];
                    j++;
                   }

            }
            return MyColectionPid;
        }

        /// <summary>
        /// возвращает номер текущего для работы устройства с указанным VID и PID
        /// </summary>
        private int FindMyDevice(int vid, int pid)
        {
            // Returns the first matching position in UsbDevice.AllDevices, or -1. The position
            // holds only while the set of attached devices stays the same.
            int count = this.InfoCountDevice();
            for (int i = 0; i < count; i++)
            {
                if (vid == this.InfoVIDDevice(i) && pid == this.InfoPIDDevice(i))
                {
                    return i;
                }
            }
            return -1;
        }
        
        /// <summary>
        ///возвращает номер текущего для работы устройства с указанным именем
        /// </summary>
        private int FindMyDevice(String name)
        {
            int count = this.InfoCountDevice();
            for (int i = 0; i < count; i++)
            {
                if (name == this.InfoNameDevice(i))
                {
                    return i;
                }
            }
            return -1;
        }

        
        /// <summary>
        /// Возвращает информацию о продукте подключенного по номеру в списке устройства
        /// </summary>
        public string DeviceInfProductString(int ind) { return UsbDevice.AllDevices[ind].Device.Info.ProductString; }
        /// <summary>
        /// Возвращает информацию о продукте подключенного устройства
        /// </summary>
        public string DeviceProductString() { return Device.Info.ProductString; }

        #endregion

        #region Open device functions
        
         //! <summary>Открыть по Vid и Pad устройство. </summary>
        /// <remarks>
        ///      Открыть по Vid и Pad устройство. 
        /// </remarks> 
        /// <param name="vid">Vid устройства.</param>
        /// <param name="pid">Pid устройства.</param>
        /// <returns>True-устройство подключено.</returns>
        
         

        public Boolean OpenDevice(Int32 vid, Int32 pid)
        {
            VID_Device = vid;
            PID_Device = pid;
            UsbFinder = new UsbDeviceFinder(VID_Device, PID_Device);
            // OpenUsbDevice returns null when no device matches, and that is the only case
            // reported as false here.
            Device = UsbDevice.OpenUsbDevice(UsbFinder);

            if (Device == null)
            {
                return false;

            }
            else
            {
                // The configuration is set and interface 0 is claimed before the endpoints are
                // opened. Every open path keeps this order.
                wholeUsb();
                CreateReader(ReadEndpointID.Ep01);
                CreateWriter(WriteEndpointID.Ep01);
                return true;
            }
        }
        
        //! <summary>Открыть по имени устройство. </summary>
        /// <remarks>
        ///     Открыть по имени устройство. 
        /// </remarks> 
        /// <param name="DeviceName">имя устройства.</param>
        /// <returns>True-устройство подключено</returns>

        public Boolean OpenDevice(string DeviceName)
        {

            // The name only selects a list position. The open below goes by that entry's VID and
            // PID, so any attached device with the same pair can be the one opened.
            MyDeviceNumber = FindMyDevice(DeviceName);
            
            if(MyDeviceNumber == -1)
            {
                return false;
            }

            VID_Device = InfoVIDDevice(MyDeviceNumber);
            PID_Device = InfoPIDDevice(MyDeviceNumber);
            UsbFinder = new UsbDeviceFinder(VID_Device, PID_Device);
            Device = UsbDevice.OpenUsbDevice(UsbFinder);

            if (Device == null)
            {
                return false;

            }
            else
            {
                wholeUsb();
                CreateReader(ReadEndpointID.Ep01);
                CreateWriter(WriteEndpointID.Ep01);
                return true;
            }
        }

        //! <summary>Открыть устройство с указанными конечными точками для чтения и записи. </summary>
        /// <remarks>
        ///     Открыть устройство с указанными конечными точками для чтения и записи. 
        /// </remarks> 
        /// <param name="vid">Vid устройства.</param>
        /// <param name="pid">Pid устройства.</param>
        /// <param name="EndpointRead">конечная точка чтения.</param>
        /// <param name="EndpointWrite">конечная точка записи.</param>
        /// <returns>True-устройство подключено</returns>

        public Boolean OpenDevice(Int32 vid, Int32 pid, ReadEndpointID EndpointRead, WriteEndpointID EndpointWrite)
        {
            VID_Device = vid;
            PID_Device = pid;
            UsbFinder = new UsbDeviceFinder(VID_Device, PID_Device);
            Device = UsbDevice.OpenUsbDevice(UsbFinder);

            if (Device == null)
            {
                return false;
            }
            else
            {
                wholeUsb();
                CreateReader(EndpointRead);
                CreateWriter(EndpointWrite);
                return true;
            }
        }
        #endregion


        #region StatusDevice
        /// <summary>
        /// Проверка состояния USB устройства, перед попыткой открытия устройства.
        /// </summary>
        /// <param name="DevName">Имя устройства, состояние которого необходимо проверить.</param>
        /// <param name="AttachedState_previous">Состояние устройства, которое необходимо проверить: 
        /// True - устройство уже было открыто, состояние != opened
        /// False - устройство было закрыто состояние == closed</param>
        /// <returns>True-Устройство подключено и открыто</returns>
        public Boolean StatusDevice(String DevName, Boolean AttachedState_previous)
        {
          
            // Three outcomes. If the device is not found, it is closed and false is returned. If
            // it is found and AttachedState_previous is false, it is opened. If it is found and
            // the flag is true, true is returned without touching Device.
            MyDeviceNumber = this.FindMyDevice(DevName);

            if (MyDeviceNumber != -1)
            {
                if (AttachedState_previous == false)
                {
                    UsbFinder = new UsbDeviceFinder(this.InfoVIDDevice(MyDeviceNumber), this.InfoPIDDevice(MyDeviceNumber));
                   
                    // открыть устройство
                    Device = UsbDevice.OpenUsbDevice(UsbFinder);

                    if (Device == null)
                        return status = false;
                    else
                    {
                        wholeUsb();
                        CreateReader(ReadEndpointID.Ep01);
                        CreateWriter(WriteEndpointID.Ep01);
                        return status = true;
                    }

                }
                return status = true;

            }
            else
            {
                CloseDevice();
                return status = false;
            }
        }

        // reconnecting device
        public bool ReConnectDevice(string DevName)
        {
            try
            {
                // A configuration value of 0 means the device is unconfigured, and it is the only
                // case that triggers a reopen. Any exception, including the one raised when Device
                // is null, makes the result false.
                Device.GetConfiguration(out confdev);
                if (confdev == 0)
                {
                    MyDeviceNumber = FindMyDevice(DevName);

                    if (MyDeviceNumber != -1)
                    {
                        this.UsbFinder = new UsbDeviceFinder(this.InfoVIDDevice(MyDeviceNumber), this.InfoPIDDevice(MyDeviceNumber));

                        // The old handle is released and closed before the device is opened again.
                        CloseDevice();
                        // Open usb device. OpenUsbDevice() returns NULL if specified device not found.
                        this.Device = UsbDevice.OpenUsbDevice(this.UsbFinder);

                        if (this.Device == null)
                            status = false;
                        else
                        {
                            wholeUsb();
                            this.CreateReader(ReadEndpointID.Ep01);
                            this.CreateWriter(WriteEndpointID.Ep01);
                            status = true;
                        }

                    }
                    else
                    {
                        status = false;
                    }
                }
                else
                    status = true;
            }
            catch (Exception)
            {
                status = false;
            }
            return status;
        }

        public bool ReConnectDevice(int vid, int pid)
        {
            try
            {
                // Same rule as the name overload. The existing Device is reopened only when its
                // configuration reads as 0.
                Device.GetConfiguration(out confdev);
                if (confdev == 0)
                {
                    MyDeviceNumber = FindMyDevice(vid, pid);

                    if (MyDeviceNumber != -1)
                    {
                        this.UsbFinder = new UsbDeviceFinder(this.InfoVIDDevice(MyDeviceNumber), this.InfoPIDDevice(MyDeviceNumber));

                        // The old handle is released and closed before the device is opened again.
                        CloseDevice();
                        // Open usb device. OpenUsbDevice() returns NULL if specified device not found.
                        this.Device = UsbDevice.OpenUsbDevice(this.UsbFinder);

                        if (this.Device == null)
                            status = false;
                        else
                        {
                            wholeUsb();
                            this.CreateReader(ReadEndpointID.Ep01);
                            this.CreateWriter(WriteEndpointID.Ep01);
                            status = true;
                        }

                    }
                    else
                    {
                        status = false;
                    }
                }
                else
                    status = true;
            }
            catch (Exception)
            {
                status = false;
            }
            return status;
        }

        public bool ConnectStatus(string DevName)
        {
            try
            {
                // A configuration value of 0 is reported as not connected, and so is any exception
                // from the query.
                Device.GetConfiguration(out confdev);
                if (confdev == 0)
                {
                    status = false;
                }
                else
                {
                    status = true;
                }
            }
            catch (Exception)
            {
                status = false;
            }

            return status;
        }

        public bool ConnectStatus(int vid, int pid)
        {
            try
            {
                Device.GetConfiguration(out confdev);
                if (confdev == 0)
                {
                    status = false;
                }
                else
                {
                    status = true;
                }
            }
            catch (Exception)
            {
                status = false;
            }

            return status;
        }

        //! <summary>
        /// Проверка состояния USB устройства, перед попыткой открытия устройства.
        /// </summary>
        /// <remarks>
        ///     Проверка состояния USB устройства, перед попыткой открытия устройства.
        /// </remarks> 
        /// <param name="DevVid">Vid устройства, состояние которого необходимо проверить.</param>
        /// <param name="DevPid">Pid устройства, состояние которого необходимо проверить. </param>
        /// <param name="AttachedState_previous">Состояние устройства, которое необходимо проверить: 
        /// True - устройство уже было открыто, состояние != opened
        /// False - устройство было закрыто состояние == closed</param>
        /// <returns>True-Устройство подключено и открыто</returns>
        public Boolean StatusDevice(int DevVid, int DevPid, Boolean AttachedState_previous)

        {
            // Same three outcomes as the name overload, but the lookup and the open use DevVid and
            // DevPid directly.
            MyDeviceNumber = this.FindMyDevice(DevVid, DevPid);
            
            if (MyDeviceNumber != -1)
            {
                if (AttachedState_previous == false)
                {
                    UsbFinder = new UsbDeviceFinder(DevVid, DevPid);
                    // открыть устройство
                    Device = UsbDevice.OpenUsbDevice(UsbFinder);

                    if (Device == null)
                        return status = false;
                    else
                    {
                        wholeUsb();
                        CreateReader(ReadEndpointID.Ep01);
                        CreateWriter(WriteEndpointID.Ep01);
                        return status = true;
                    }
                }
                return status = true;
            }
            else
            {
                CloseDevice();
                return status = false;
            }
        }
        #endregion


        #region Close USB


        //! <summary>
        /// Закрыть открытое USB устройство.
        /// </summary>
        /// <remarks>
        ///     Закрыть открытое USB устройство.
        /// </remarks> 
        public void CloseDevice()
        {
            if (Device != null)
            {
                if (Device.IsOpen)
                {
                    // Interface 0 is released before Close, mirroring the claim made in wholeUsb.
                    IUsbDevice wholeUsbDevice = Device as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        // Release whole usb device.
                        wholeUsbDevice.ReleaseInterface(0);
                    }

                    Device.Close();
                }
                // Device is cleared even when it was not open, so every later call that uses
                // Device needs a fresh open first.
                Device = null;

                // Free usb resources
                UsbDevice.Exit();

            }
        }
    #endregion


    #region reader and writer function
        /// <summary>
        /// Create byte reader.
        /// </summary>
        private void CreateReader(ReadEndpointID EndPoint)
        {
            reader = Device.OpenEndpointReader(EndPoint);
        }


        /// <summary>
        /// Create byte writer.
        /// </summary>
        private void CreateWriter(WriteEndpointID EndPoint)
        {
            writer = Device.OpenEndpointWriter(EndPoint);
        }

        /// <summary>
        /// Create byte reader2.
        /// </summary>
        public void CreateReader2(ReadEndpointID EndPoint)
        {
            // reader2 and writer2 are not recreated by any open or reconnect path. After a reopen
            // they must be created again with these methods.
            reader2 = Device.OpenEndpointReader(EndPoint);
        }


        /// <summary>
        /// Create byte writer2.
        /// </summary>
        public void CreateWriter2(WriteEndpointID EndPoint)
        {
            writer2 = Device.OpenEndpointWriter(EndPoint);
        }

        #endregion


        #region Write and Read USB
        /// <summary>
        /// Write byte data.
        /// </summary>
        /// <param name="writeBuffer">Буффер байт на запись.</param>
        /// <param name="timeout">Таймаут. Если поставить 0, то синхронная операция чтения/записи реализуется.</param>
        /// <param name="bytesWritten">Количество байт на запись.</param>
        /// <returns>Код ошибки. ErrorCode.None- операция завершена без ошибок. </returns>
        public ErrorCode WriteData(byte[] writeBuffer, int timeout, out int bytesWritten)
        {
            return writer.Write(writeBuffer, timeout, out bytesWritten);
        }

        /// <summary> 
        /// Read byte data.
        /// </summary>
        /// <param name="readBuffer">Буффер байт на чтение.</param>
        /// <param name="timeout">Таймаут. Если поставить 0, то синхронная операция чтения/записи реализуется.</param>
        /// <param name="bytesRead">Количество байт на чтение.</param>
        /// <returns>Код ошибки. ErrorCode.None- операция завершена без ошибок. </returns>
        public ErrorCode ReadData(byte[] readBuffer, int timeout, out int bytesRead)
        {
            return reader.Read(readBuffer, timeout, out bytesRead);
        }

        /// <summary>
        /// Функция в потоке, обеспечивающая прием данных из устройства. Запускается методом StartThreadRead ().
        /// </summary>
        public void TreadReadData()
        {
            
            while (!StopThread)
            {
               // StopThread is checked only between reads, so a stop can take up to one
               // ThreadTimeout to take effect. The result code goes to ThreadError and the loop
               // continues whatever it is.
               ThreadError = reader.Read(ThreadReadBuffer, 0, CountByte, ThreadTimeout, out ThreadbytesRead);

               // receiveComplete is false for the duration of the copy below. GetMyBuffer1 spins
               // on it so it never reads a buffer mid-append.
               receiveComplete = false;
               Thread.MemoryBarrier();
               if (enableBuffer1)  //если 1 буфер включен, то пишем в него, иначе во второй
               {
                    activBuffer1 = true;
                    // MyBuffer and MyBuffer1 are allocated in StartThreadRead. Each holds
                    // SizeThreadBuffer bytes, so the caller must drain
                    // before BytesRead plus one read exceeds that size, or BlockCopy throws.
                    Buffer.BlockCopy(ThreadReadBuffer, 0, MyBuffer, BytesRead, ThreadbytesRead);
                   BytesRead += ThreadbytesRead;
               }
               else
               {
                    activBuffer1 = false;
                    Buffer.BlockCopy(ThreadReadBuffer, 0, MyBuffer1, BytesRead1, ThreadbytesRead);
                   BytesRead1 += ThreadbytesRead;
               }
               receiveComplete = true;

            }
        }

        /// <summary> 
        /// Read byte data.
        /// </summary>
        /// <param name="readBuffer">Буффер байт на чтение.</param>
        /// <param name="offset">Смещение внутри буфера.</param>
        /// <param name="count">Количество байт на чтение.</param>
        /// <param name="timeout">Таймаут. Если поставить 0, то синхронная операция чтения/записи реализуется.</param>
        /// <param name="bytesRead">Количество байт на чтение.</param>
        /// <returns>Код ошибки. ErrorCode.None- операция завершена без ошибок. </returns>
        public ErrorCode ReadData(byte[] readBuffer, int offset, int count, int timeout, out int bytesRead)
        {
            return reader.Read(readBuffer, offset, count, timeout, out bytesRead);
        }


        /// <summary>
        /// Прием данных из устройства через событие OnRxEndPointData.
        /// </summary>
        public void MyDataReceived(bool OneBuffer = false)
        {
            // All three buffers take the current SizeThreadBuffer. A SetSizeThreadBuffer value
            // only reaches them if it is set before this call.
            MyBuffer = new byte[SizeThreadBuffer];   //Глобальный буфер для принятых данных.
            MyBuffer1 = new byte[SizeThreadBuffer];   //Глобальный буфер для принятых данных.
            MyBufferReturn = new byte[SizeThreadBuffer];   //возвращаемый буфер принятых данных.
            BytesRead = 0;
            BytesRead1 = 0;
            BytesAvailable = 0;
            readBufferAvailable = true; //Доступен Буфер для записи
            // Stale endpoint data is discarded before the handler is attached, so the first event
            // starts a fresh stream with the counters just zeroed.
            reader.Flush();
            // By default this subscribes the two-buffer handler that GetMyBuffer1 drains, and with
            // OneBuffer the single-buffer handler that GetMyBuffer drains. Events flow only
            // after MyDataReceivedEnabled is set to true.
            if (OneBuffer)
                reader.DataReceived += (OnRxEndPointData);
            else
                reader.DataReceived += (OnRxEndPointData1); //Запуск чтения устройств - поток
        }

        //! <summary>
        /// Функция в потоке , обеспечивающая прием данных из устройства.
        /// </summary>
        void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            receiveComplete = false;
            Thread.MemoryBarrier();
            // MyBuffer1 is a staging area here. Each event appends to it, and the whole staged
            // block moves to MyBuffer only while no GetMyBuffer drain is running. Data that
            // arrives during a drain moves on the first event after it.
            Buffer.BlockCopy(e.Buffer, 0, MyBuffer1, BytesRead, e.Count);
            BytesRead += e.Count;

            if (readBufferAvailable)
            {
                Buffer.BlockCopy(MyBuffer1, 0, MyBuffer, BytesAvailable, BytesRead);
                BytesAvailable += BytesRead;
                BytesRead = 0;   
            }
            receiveComplete = true;
        }



        void OnRxEndPointData1(object sender, EndpointDataEventArgs e)
        {     
            receiveComplete = false;
            Thread.MemoryBarrier();

            if (enableBuffer1)
            { //если включен первый буфер, то выгружаем его.
                Buffer.BlockCopy(e.Buffer, 0, MyBuffer, BytesRead, e.Count);
                BytesRead += e.Count;
            }
            else
            { //иначе выгружаем второй 
                Buffer.BlockCopy(e.Buffer, 0, MyBuffer1, BytesRead1, e.Count);
                BytesRead1 += e.Count;
            }
            receiveComplete = true;
          }

        //! <summary>
        /// Остановка события OnRxEndPointData.
        /// </summary>
        public void MyDataReceivedStop()
        {

            // Order matters. Delivery is disabled before the handler is detached and the endpoint
            // flushed, and the counters are zeroed last so no late event adds to them.
            reader.DataReceivedEnabled = false; //Остановка получения данных. (для StopReceiving ())
            reader.DataReceived -= OnRxEndPointData1;
            reader.DataReceived -= OnRxEndPointData;
            reader.ReadFlush();
            BytesRead = 0;
            BytesRead1 = 0;
        }

        public System.Threading.ThreadPriority MyReadThreadPriority
        {
            set
            {
                // Priority of the thread the library uses to raise DataReceived events.
                reader.ReadThreadPriority = value;
            }
        }

        //! <summary>
        /// Read byte data.
        /// Функция дополнена предачей в виде указателя!
        /// </summary>
        /// <param name="readBuffer">Буффер байт на чтение.</param>
        /// <param name="offset">Смещение внутри буфера.</param>
        /// <param name="count">Количество байт на чтение.</param>
        /// <param name="timeout">Таймаут. Если поставить 0, то синхронная операция чтения/записи реализуется.</param>
        /// <param name="bytesRead">Количество байт на чтение.</param>
        /// <returns>Код ошибки. ErrorCode.None- операция завершена без ошибок. </returns>
        public ErrorCode ReadData(IntPtr readBuffer, int offset, int count, int timeout, out int bytesRead)
        {
            return reader.Read(readBuffer, offset, count, timeout, out bytesRead);
        }
        #endregion

        #region write/read USB2
        //! <summary>Write data to the USB device. </summary>
        /// <remarks>
        ///     Write data to the USB device. 
        ///     This data can be sent via endpoint2.
        /// </remarks> 
        /// <param name="writeBuffer">Буффер байт на запись.</param>
        /// <param name="timeout">Таймаут. Если поставить 0, то синхронная операция чтения/записи реализуется.</param>
        /// <param name="bytesWritten">Количество байт для записи.</param>
        /// <returns>Код ошибки. ErrorCode.None- операция завершена без ошибок. </returns>
        public ErrorCode WriteData2(byte[] writeBuffer, int timeout, out int bytesWritten)
        {
            return writer2.Write(writeBuffer, timeout, out bytesWritten);
        }

        //! <summary> 
        /// Read data to the USB device. 
        ///    
        /// </summary>
        /// <param name="readBuffer">Буффер байт на чтение.</param>
        /// <param name="timeout">Таймаут. Если поставить 0, то синхронная операция чтения/записи реализуется.</param>
        /// <param name="bytesRead">Количество байт для чтения.</param>
        /// <returns>Код ошибки. ErrorCode.None- операция завершена без ошибок. </returns>
        public ErrorCode ReadData2(byte[] readBuffer, int timeout, out int bytesRead)
        {
            return reader2.Read(readBuffer, timeout, out bytesRead);
        }

        #endregion



        #region whole usb устанавливаем конфигурации и интерфейс

        /// <summary>
        /// Установить конфигурацию и выполнить ClaimInterface.
        /// </summary>
        private void wholeUsb()
        {
            // If this is a "whole" usb device (libusb-win32, linux libusb)
            // it will have an IUsbDevice interface. If not (WinUSB) the 
            // variable will be null indicating this is an interface of a 
            // device.
            wholeUsbDevice = Device as IUsbDevice;
            // For WinUSB devices the cast yields null, and both the configuration and the claim
            // are skipped.
            if (!ReferenceEquals(wholeUsbDevice, null))
            {
                //говорим что используем первую конфигурацию из доступных в устройстве.
                wholeUsbDevice.SetConfiguration(1);

                // Claim interface 0 (the first) of the currently configuration specified
                wholeUsbDevice.ClaimInterface(0);
            }
        }
        #endregion

        /// <summary>
        /// Очистка бутера для записи
        /// </summary>
        public void ReaderReadFlush()
        {
            reader.ReadFlush();
        }
    }
}
