/*
 * Finds a laser driver on a serial port, keeps polling it, and exposes its latest readings and
 * commands through public getters and setters. Start_Drive runs Drive_Get_Set on a background
 * worker. That loop tries each port with a status request until one answers, then sends queued
 * frames from Send_Data and queues a status request whenever the queue is empty. Replies come to
 * Drive_Data on the port's DataReceived event, which splits the byte stream into frames and writes
 * the decoded values into the fields the getters return. Set_Current and Close_Enable hand
 * multi-step command sequences to a second worker, Slep_Run, which only queues frames and waits
 * between them.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.ComponentModel;


namespace CyviNia
{
    public class Laser_Drive_V1
    {
        /// <summary>
        /// Set only after a port answers the probe in Drive_Get_Set, and cleared by that loop once
        /// the port is found closed; most getters return -1, false or an all -1 array while it is
        /// false.
        /// </summary>
        private bool Com_State;
        private bool Enable_State_1;
        private bool Enable_State_2;
        private bool Enable_State_3;
        private bool Open_Enable_State;
        private bool Close_Enable_State;
        private double Current;
        /// <summary>
        /// Set by Drive_Data once a frame passes its checksum and never cleared in this class.
        /// </summary>
        private bool Rece_Flage;
        /// <summary>
        /// Copy of the receive buffer starting at the last frame that passed its checksum, so the
        /// decode offsets in Drive_Data count from that frame's 0x50 byte.
        /// </summary>
        private byte[] BinaryData;
        private int Send_State;
        /// <summary>
        /// Passes of the polling loop since data last arrived; Drive_Data resets it to 0, and above
        /// 20 the loop closes the port.
        /// </summary>
        private int Rece_Time;
        /// <summary>
        /// Becomes true when a 0x41–0x43 reply fills Current_Rom; until then the polling loop
        /// queues Max_Current_Request on every pass. Cleared when the port scan restarts.
        /// </summary>
        private bool Read_Drive;
        /// <summary>
        /// Selects the job Slep_Run performs: 1 for the Close_Enable sequence and 2 for the
        /// Set_Current sequence.
        /// </summary>
        private int Slep_Run_Flage;
        private double Set_Current_A;
        private SerialPort Serial_Port = new SerialPort();
        private BackgroundWorker B_Worker = new BackgroundWorker();
        private BackgroundWorker C_Worker = new BackgroundWorker();
        /// <summary>
        /// Per-PD flags from the status reply, or -1 before any reply; see Drive_Data for what a
        /// set flag holds.
        /// </summary>
        private int[] PD1_State = new int[3] { -1, -1, -1 };
        private int[] PD2_State = new int[3] { -1, -1, -1 };
        private int[] PD3_State = new int[3] { -1, -1, -1 };
        private int[] PD4_State = new int[3] { -1, -1, -1 };
        private int[] Temp1_State = new int[2] { -1, -1 };
        private int[] Temp2_State = new int[2] { -1, -1 };
        private int[] Temp3_State = new int[2] { -1, -1 };
        private int[] Temp4_State = new int[2] { -1, -1 };
        private Double[] PD = new Double[4];
        private Double[] Temp = new Double[4];
        /// <summary>
        /// Each frame starts with 0x50, holds its data length at index 4 and ends with 0x0D 0x0A.
        /// The two bytes before that are the sum and XOR that Fill_Check_Bytes writes.
        /// </summary>
        private byte[] Status_Request = new byte[9] { 0x50, 0x00, 0x00, 0x04, 0x00, 0x04, 0x04, 0x0D, 0x0A };
        private byte[] Max_Current_Request = new byte[9] { 0x50, 0x00, 0x00, 0x01, 0x00, 0x01, 0x01, 0x0D, 0x0A };
        private byte[] Channel_Current_Frame = new byte[12] { 0x50, 0x00, 0x00, 0x81, 0x03, 0x00, 0x02, 0x01, 0x00, 0x00, 0x0D, 0x0A };
        private byte[] Total_Current_Frame = new byte[11] { 0x50, 0x00, 0x00, 0xA1, 0x02, 0x00, 0x00, 0x00, 0x00, 0x0D, 0x0A };
        /// <summary>
        /// Outgoing frames, sent one at a time by the polling loop. Getters, Slep_Run and the loop
        /// itself all add to it.
        /// </summary>
        private ConcurrentQueue<byte[]> Send_Data = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Bytes received but not yet framed; Drive_Data appends to it and removes frames from the
        /// front.
        /// </summary>
        private List<byte> Rece_Data = new List<byte>(4096);
        /// <summary>
        /// Per-channel current limits in amps from the 0x41–0x43 reply, -1 until then. Slep_Run
        /// compares the requested total against sums of these values.
        /// </summary>
        private Double[] Current_Rom = new Double[3] { -1, -1, -1 };
        /// <summary>
        /// Sum of the three channel currents in the last status reply, -1 before the first one; it
        /// keeps its last value after the link drops.
        /// </summary>
        private Double Output_Current = -1;

        public Laser_Drive_V1()
        {
            // The port name is not set here; Drive_Get_Set assigns it while scanning the available
            // ports.
            Serial_Port.BaudRate = 115200;
            B_Worker.DoWork += new DoWorkEventHandler(Drive_Get_Set);
            C_Worker.DoWork+=new DoWorkEventHandler(Slep_Run);
        }

        /// <summary>
        /// Return the laser curent;  "-1" if the drive didn't connected.
        /// </summary>
        /// <returns></returns>
        public Double Get_Current_Value()
        { if (!Com_State) { return -1; } 
          // Returns the value decoded from the most recent status reply, not one read on demand.
          return Output_Current;
        }



        /// <summary>
        /// Start the Drive. The drive value get from serial port
        /// </summary>
        public void Start_Drive()
        { 
            // The guard keeps a second call from starting the polling loop twice, because
            // RunWorkerAsync on a busy worker throws.
            if(!B_Worker.IsBusy)
            {
                B_Worker.RunWorkerAsync();
            }
        }


        /// <summary>
        /// Set the drive current
        /// </summary>
        /// <param name="A">The current(A)</param>
        /// <returns>True: Set OK; False: Set Failed</returns>
        public bool Set_Current(Double A)
        {
            // A true result only means the Slep_Run sequence has started; whether the driver took
            // the current shows up later in Get_Current_Value.
            if (!Com_State) { return false; } 
            if (!Enable_State_1) { return false; }
            if (C_Worker.IsBusy) { return false; }
            Set_Current_A = A;
            // The flag must be set before RunWorkerAsync, because Slep_Run reads it once when it
            // starts.
            Slep_Run_Flage = 2;
            C_Worker.RunWorkerAsync();
            return true;
        }


        /// <summary>
        /// Turns the decimal text b into hundredths of an amp, puts channel byte a at index 5 and
        /// the value at indexes 6 and 7, and queues the shared Channel_Current_Frame array.
        /// </summary>
        private void set_current(byte a,String b,String c)
        {double current=0;
         current = Convert.ToDouble(b) * 100;
         if (current < 0) { return; }
            // Convert.ToInt32 rounds to the nearest integer, and the byte casts keep 8 bits each,
            // so values above 65535 (655.35 A) lose their upper bits.
            byte High_Byte = (byte)(Convert.ToInt32(current) >> 8);
            byte Low_Byte = (byte)(Convert.ToInt32(current) & 0xFF);
            Channel_Current_Frame[5] = a;
            Channel_Current_Frame[6] =High_Byte;
            Channel_Current_Frame[7] = Low_Byte;
            // Fill_Check_Bytes fills the check bytes in place and returns the same array, so this
            // assignment keeps the same reference.
            Channel_Current_Frame = Fill_Check_Bytes(Channel_Current_Frame);
            Send_Data.Enqueue(Channel_Current_Frame);
        }
        /// <summary>
        /// Return the max current
        /// </summary>
        /// <returns></returns>
        public Double Get_Max_Current()
        { if (!Com_State) { return -1; } 
          if (!Read_Drive) { return -1; }
          // For limits of 2, 2 and 2 A this returns 6; before the 0x41–0x43 reply arrives it
          // returns -1.
          return Current_Rom[0] + Current_Rom[1] + Current_Rom[2];                                   
        }


        /// <summary>
        /// Laser temperature (DEG.C). a=1...4
        /// </summary>
        /// <param name="a">Int</param>
        /// <returns></returns>
        public Double Get_Temp(int a)
        {
            if (!Com_State) { return -1; } 
            // Values out of 1–4 give 0, while a closed link gives -1, so callers can tell the two
            // cases apart.
            switch (a)
            {
                case 1:
                    {
                        return Temp[0];
                    }
                case 2:
                    {
                        return Temp[1];
                    }
                case 3:
                    {
                        return Temp[2];
                    }
                case 4:
                    {
                        return Temp[3];
                    }
                default:
                    {
                        return 0;
                    }                 
            }                                       
        }


        /// <summary>
        /// Laser temperature state() first is over.over, second is lower.not use)
        /// </summary>
        /// <param name="a">a=1......4</param>
        /// <returns></returns>
        public int[] Get_Temp_State(int a)
        {int[] ss=new int[2] {-1,-1};
          if (!Com_State) { return ss; }
          // Returns the live arrays that Drive_Data overwrites, so later replies change a caller's
          // copy, and a caller's writes change this driver's state until the next reply.
          switch (a)
          {
                case 1:
                    {
                        return  Temp1_State;
                    }
                case 2:
                    {
                        return Temp2_State;
                    }
                case 3:
                    {
                        return Temp3_State;
                    }
                case 4:
                    {
                        return  Temp4_State;
                    }
            default:
                    {
                        return ss;
                    }
          }
        }


        /// <summary>
        /// Get the enable state
        /// </summary>
        /// <returns></returns>
        public Boolean Get_Enable_State()
        {
            // There is no Com_State check here; the flag is false after a disconnect only because
            // the port scan clears it.
            return Enable_State_1;           
        }


        /// <summary>
        /// Open the enable state
        /// </summary>
        /// <returns></returns>
        public Boolean Open_Enable()
        {
            if (!Com_State) { return false; } 
            if (Enable_State_1) { return true; }
            // Queues the command, then waits 500 ms so a status reply can update Enable_State_1
            // before it is returned; a slower reply leaves the old value.
            Open_p(1); Thread.Sleep(500);
            return Enable_State_1;            
        }


        /// <summary>
        /// Close the enable state
        /// </summary>
        /// <returns></returns>
        public Boolean Close_Enable()
        {
            if (!Com_State) { return false; } 
            if (C_Worker.IsBusy) { return false; }
            // Returns true as soon as the Slep_Run sequence has started, not once the channels are
            // off.
            Slep_Run_Flage = 1;
            C_Worker.RunWorkerAsync();
            return true;
        }


        /// <summary>
        /// Get the PD current
        /// </summary>
        /// <param name="a">Device No </param>
        /// <returns></returns>
        public Double Get_PD(int a)
        {
            if (!Com_State) { return -1; } 
            switch (a)
            {
                case 1:
                    {
                        return PD[0];
                    }
                case 2:
                    {
                        return PD[1];
                    }
                case 3:
                    {
                        return PD[2];
                    }
                case 4:
                    {
                        return PD[3];
                    }
                default:
                    {
                        return 0;
                    }
            }
        }

      /// <summary>
      /// Get_PD_status.a[0] 是否正向;a[1] 是否反向;a[2] 阀值是否大于大于设定值的84%;正常是0
      /// </summary>
      /// <param name="a" > 1,2,3,4</param>
      /// <returns></returns>
        public int[] Get_PD_State(int a)
        {            int[] ss = new int[3] { -1, -1, -1};
            if (!Com_State) { return ss; } 
            // As in Get_Temp_State, the returned arrays are the fields themselves and change with
            // each status reply.
            switch (a)
            {
                case 1:
                    {
                        return PD1_State;
                    }
                case 2:
                    {
                        return PD2_State;
                    }
                case 3:
                    {
                        return PD3_State;
                    }
                case 4:
                    {
                         return PD4_State;
                    }
                default:
                    {
                        return ss;
                    }
            }
        }

        /// <summary>
        /// Get the laser enable state
        /// </summary>
        /// <returns></returns>
        public Boolean Get_Laser()
        {
            // Has no Com_State check, so it reports the last decoded current, which is -1 before
            // any status reply.
            if (Output_Current > 0) { return true; }
            return false;
        }

        /// <summary>
        /// Return the channel No 1 enable state;     is used or not.
        /// </summary>
        /// <returns>True: enable; False :disable</returns>
        public Boolean Get_P1_Enable()
        {
            if (!Com_State) { return false; } 
            return Enable_State_1;
        }

        /// <summary>
        /// Return the channel No 2 enable state;     is used or not.
        /// </summary>
        /// <returns>True: enable; False :disable</returns>
        public Boolean Get_P2_Enable()
        {
            if (!Com_State) { return false; } 
            return Enable_State_2;
        }

        /// <summary>
        /// Return the channel No 3 enable state;     is used or not.
        /// </summary>
        /// <returns>True: enable; False :disable</returns>
        public Boolean Get_P3_Enable()
        {
            if (!Com_State) { return false; } 
            return Enable_State_3;
        }

        /// <summary>
        /// Get the communication state
        /// </summary>
        /// <returns></returns>
        public Boolean Get_Com_State()
        { return Com_State; }


        private void Open_p(byte p_data) 
        { 
            // Index 5 carries p_data, and index 4 gives a data length of 1, so the frame is 10
            // bytes.
            byte[] Open_Power = new byte[10] {0x50,0x00,0x00,0x30,0x01,0x00,0x00,0x00,0x0D,0x0A };
            Open_Power[5] = p_data;
            Open_Power = Fill_Check_Bytes(Open_Power);
            // Nothing is queued while disconnected, so a command sent before a port is found is
            // dropped.
            if (Com_State) {Send_Data.Enqueue(Open_Power); }            
        }


        /// <summary>
        /// Get the serial port
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Drive_Data(object sender, SerialDataReceivedEventArgs e)
        { int BytesToRead; byte[] StrBytes;
                // The polling loop can close the port while this handler runs (a failed write or
                // the silence timeout); the read then fails and the event is dropped.
                try
                {
                    BytesToRead = Serial_Port.BytesToRead;
                    StrBytes = new byte[BytesToRead];
                    Serial_Port.Read(StrBytes, 0, BytesToRead);
                }
                catch { return; }
                // Received bytes are buffered first, because a frame can arrive split across
                // several DataReceived events.
                Rece_Data.AddRange(StrBytes);
                // Any data counts as a sign of life and resets the silence counter in
                // Drive_Get_Set.
                Rece_Time = 0;
                // At least five bytes are needed before the length byte at index 4 can be read.
                while (Rece_Data.Count >=5)
                {

                    // Bytes before a 0x50 start byte are dropped one at a time until the buffer
                    // starts with 0x50.
                    if (Rece_Data[0].ToString("X2") == "50")
                    { int Data_Length = Rece_Data[4];
                        // A frame with data length n is n+9 bytes, but only n+7 must be buffered:
                        // the 5-byte header, the data, the sum and the XOR. For a 64-byte status
                        // payload that is 71 bytes.
                        if (Rece_Data.Count < Data_Length + 7) { break; }
                        byte Xor = 0;
                        // XOR runs over bytes 1 to n+4 and is compared with byte n+6; the sum byte
                        // at n+5 is not checked.
                        for (int i = 1; i < Data_Length + 5; i++) { Xor=(byte)(Xor ^ Rece_Data[i]); }
                        // On a mismatch the whole n+9 bytes are discarded, limited to what is
                        // buffered, and framing resumes.
                        if (Xor != Rece_Data[Data_Length + 6]) { Rece_Data.RemoveRange(0, Math.Min(Data_Length + 9, Rece_Data.Count)); continue; }
                        // Each good frame overwrites BinaryData, so only the last complete frame
                        // in a call is decoded below.
                        BinaryData = new byte[Rece_Data.Count];
                        Rece_Data.CopyTo(BinaryData);
                        Rece_Flage = true;                       
                         // Removes n+7 bytes and leaves the trailing 0x0D 0x0A, which the else
                         // branch then drops because neither is 0x50.
                         Rece_Data.RemoveRange(0, Data_Length + 7);
                    }
                    else { Rece_Data.RemoveAt(0); }
                }
                // Rece_Flage stays true after the first frame, so later calls decode BinaryData
                // again even when no new frame finished.
                if (!Rece_Flage) { return; }
                if (BinaryData == null) { return; }
                 switch (BinaryData[3])
                    {
                        case 0x41:
                        case 0x42:
                        case 0x43:
                            {
                                Read_Drive = true;
                                // Values are big-endian hundredths of an amp: bytes 0x01 0x2C give
                                // 300, which is 3.00 A.
                                Current_Rom[0] = (BinaryData[6] * 256 + BinaryData[7]) * 1.0f / 100;
                                Current_Rom[1] = (BinaryData[21] * 256 + BinaryData[22]) * 1.0f / 100;
                                Current_Rom[2] = (BinaryData[36] * 256 + BinaryData[37]) * 1.0f / 100;
                                break;                               
                            }
                        case 0x44:
                            {
                                // Bits 0x01, 0x02 and 0x04 of byte 9 give the enable state of
                                // channels 1, 2 and 3.
                                if ((BinaryData[9] & 0x01) != 0) { Enable_State_1 = true; } else { Enable_State_1 = false; }
                                if ((BinaryData[9] & 0x02) != 0) { Enable_State_2 = true; } else { Enable_State_2 = false; }
                                if ((BinaryData[9] & 0x04) != 0) { Enable_State_3 = true; } else { Enable_State_3 = false; }
                                // PD values are stored raw, with no scaling.
                                PD[0] = BinaryData[33] * 256 + BinaryData[34];
                                PD[1] = BinaryData[35] * 256 + BinaryData[36];
                                PD[2] = BinaryData[37] * 256 + BinaryData[38];
                                PD[3] = BinaryData[39] * 256 + BinaryData[40];
                                // Big-endian hundredths of a degree: 0x09 0xC4 gives 2500, which
                                // is 25.00 °C.
                                Temp[0] = (BinaryData[47] * 256 + BinaryData[48]) * 1.0f / 100.0f;
                                Temp[1] = (BinaryData[49] * 256 + BinaryData[50]) * 1.0f / 100.0f;
                                Temp[2] = (BinaryData[51] * 256 + BinaryData[52]) * 1.0f / 100.0f;
                                Temp[3] = (BinaryData[53] * 256 + BinaryData[54]) * 1.0f / 100.0f;
                                // Byte 45 is the high byte and gives Low_Temp, byte 46 gives
                                // Over_Temp; each temperature state keeps the masked bit itself, so
                                // a set flag reads 1, 2, 4 or 8 rather than 1.
                                int Low_Temp = (BinaryData[45] * 256 + BinaryData[46]) >> 8;
                                int Over_Temp = (BinaryData[45] * 256 + BinaryData[46]) & 0xFF;
                                Temp1_State[0] = Over_Temp & 0x01; Temp1_State[1] = Low_Temp & 0x01;
                                Temp2_State[0] = Over_Temp & 0x02; Temp2_State[1] = Low_Temp & 0x02;
                                Temp3_State[0] = Over_Temp & 0x04; Temp3_State[1] = Low_Temp & 0x04;
                                Temp4_State[0] = Over_Temp & 0x08; Temp4_State[1] = Low_Temp & 0x08;
                                // The masked bits are stored unshifted, so a set flag reads 32, 64
                                // or 16 rather than 1, and a clear flag reads 0.
                                PD1_State[0] = (BinaryData[41] & 0x20); PD1_State[1] =( BinaryData[41] & 0x40); PD1_State[2] = (BinaryData[41] & 0x10);
                                PD2_State[0] = (BinaryData[42] & 0x20); PD2_State[1] = (BinaryData[42] & 0x40); PD2_State[2] = (BinaryData[42] & 0x10);
                                PD3_State[0] = (BinaryData[43] & 0x20); PD3_State[1] = (BinaryData[43] & 0x40); PD3_State[2] = (BinaryData[43] & 0x10);
                                PD4_State[0] = (BinaryData[44] & 0x20); PD4_State[1] = (BinaryData[44] & 0x40); PD4_State[2] = (BinaryData[44] & 0x10);
                                Double Current_P1 = (BinaryData[12] * 256 + BinaryData[13]) * 1.0f / 100;
                                Double Current_P2 = (BinaryData[19] * 256 + BinaryData[20]) * 1.0f / 100;
                                Double Current_P3 = (BinaryData[26] * 256 + BinaryData[27]) * 1.0f / 100;
                                // For channel currents of 1.50, 1.00 and 0 A this gives 2.5, which
                                // makes Get_Laser true.
                                Output_Current = Current_P1 + Current_P2 + Current_P3;
                                break;
                            }
                        case 0x40:
                            {
                                if (Send_State == 1) { Open_Enable_State = true; break; }
                                if (Send_State == 1) { Close_Enable_State = true; }
                                break;
                            }
                    }
        }



        /// <summary>
        /// calcute the data
        /// </summary>
        /// <param name="ByteSend"></param>
        /// <returns></returns>
        private byte[] Fill_Check_Bytes(byte[] ByteSend)
        {
            // Sums and XORs bytes 1 through length-5, and writes the low byte of the sum to
            // length-4 and the XOR to length-3. For a 10-byte frame that covers indexes 1–5 into
            // bytes 6 and 7.
            int i = 0;
            int length = ByteSend.Length;

            int sum = 0; byte Xor = 0;
            for (i = 1; i < length - 4; i++)
            {
                sum += ByteSend[i];
                Xor = (byte)(Xor ^ ByteSend[i]);
            }
            ByteSend[length - 4] = Convert.ToByte(sum & 0xFF);
            ByteSend[length - 3] = Xor;
            return ByteSend;           
        }


        private void Drive_Get_Set(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                // Enable flags and Read_Drive are cleared so that no stale state is reported while
                // searching, and so the limits are requested again after reconnecting.
                if (!Com_State)
                {
                    Read_Drive = false;
                    Enable_State_1 = false;
                    Enable_State_2 = false;
                    Enable_State_3 = false;

                    // Stops at the first port whose reply looks like a status frame; if none does,
                    // the outer loop starts scanning again straight away.
                    foreach (string portname in SerialPort.GetPortNames())
                    {
                        Serial_Port.PortName = portname;           
                        try
                        {
                            Serial_Port.Open();
                            Serial_Port.Write(Status_Request, 0, Status_Request.Length);
                            // The 150 ms wait gives the driver time to answer before whatever has
                            // arrived is read in one call.
                            Thread.Sleep(150);
                            int BytesToRead = Serial_Port.BytesToRead;
                            byte[] StrBytes = new byte[BytesToRead];
                            Serial_Port.Read(StrBytes, 0, BytesToRead);
                            // A status reply is 73 bytes: a 64-byte payload plus 9 bytes of
                            // framing, with CR LF at indexes 71 and 72.
                            if (StrBytes.Length >= 73)
                            {
                                // The handler is attached only after a port is accepted, so
                                // Drive_Data never sees probe replies from other ports.
                                if ((StrBytes[0] == 0x50) & (StrBytes[71] == 0x0D) & (StrBytes[72] == 0x0A)) { Rece_Time = 0; Com_State = true; Serial_Port.DataReceived += new SerialDataReceivedEventHandler(Drive_Data); break; }
                                Serial_Port.Close();
                            }
                            else { Serial_Port.Close(); }


                        }
                        catch { Serial_Port.Close();}

                    }
                }
                while (Com_State)
                {
                    // A port closed by a failed write or the silence timeout below is detected here
                    // on the next pass, which detaches the handler and returns to port scanning.
                    if (!Serial_Port.IsOpen)
                    {
                        Serial_Port.Close();
                        Serial_Port.DataReceived -= new SerialDataReceivedEventHandler(Drive_Data);
                        Com_State = false;
                        break;
                    }
                    // Only this loop takes from the queue, so a nonzero count means TryDequeue
                    // will get a frame.
                    if (Send_Data.Count != 0)
                    {
                        Send_Data.TryDequeue(out byte[] Send);
                        try { Serial_Port.Write(Send, 0, Send.Length); } catch { Serial_Port.Close(); }
                        // The 200 ms gap paces the frames, which is why Slep_Run sleeps 500 ms
                        // after queuing a command.
                        Thread.Sleep(200);
                    }
                    else
                    {
                        // An empty queue gets a status request, and the next pass sends it, so
                        // status polling continues whenever there are no commands.
                        Send_Data.Enqueue(Status_Request);
                    }
                    // With an empty queue, passes alternate between queuing and sending, so the
                    // count rises by 2 per 200 ms send and passes 20 after about 2 s of silence.
                    Rece_Time++;
                    if (Rece_Time > 20)
                    {
                        Serial_Port.Close();
                    }
                    if (!Read_Drive)
                    {
                        // Queued on every pass until the reply arrives, so the queue keeps a
                        // request waiting until Read_Drive is set.
                        Send_Data.Enqueue(Max_Current_Request);
                    }
                }
            }
        }

        private void Slep_Run(object sender, DoWorkEventArgs e)
        {
            // Runs once per RunWorkerAsync, on the C_Worker thread. It reads the enable flags
            // live, so status replies that arrive during its sleeps can change which branches run.
            switch (Slep_Run_Flage)
            {
                // Steps the value sent by Open_p down from 0x03 to 0x01 to 0x00, matching the bits
                // 0x04, 0x02 and 0x01 that the status reply uses for channels 3, 2 and 1. Each
                // step waits 500 ms so the polling loop can send it.
                case 1:
                    { if (Enable_State_3)
                        {
                            Open_p(0x03);
                            Thread.Sleep(500);
                        }
                     if (Enable_State_2)
                        {
                            Open_p(0x01);
                            Thread.Sleep(500);
                        }
                        if (!Enable_State_1) { break; }
                            Open_p(0x00);
                            Thread.Sleep(500);
                            break;                         

                    }
                    // Example with limits of 2, 2 and 2 A, all channels enabled, and 1.5 A
                    // requested. 1.5 ≤ 4 sends 0x03 and a zero current, then 1.5 ≤ 2 sends 0x01
                    // and another zero, and finally the total is sent as 150.
                    case 2:
                        {
                            if (Enable_State_3)
                            {
                                // Channel 3 is switched off only when channels 1 and 2 together
                                // can supply the requested total.
                                if (Set_Current_A <= Current_Rom[0] + Current_Rom[1])
                                {
                                    Open_p(0x03);
                                    Thread.Sleep(500);
                                    set_current(0x02, "0", "P3");
                                    Thread.Sleep(500);
                                }
                            }
                            if (Enable_State_2)
                            {
                                if (Set_Current_A <= Current_Rom[0])
                                {
                                    Open_p(0x01);
                                    Thread.Sleep(500);
                                    set_current(0x01, "0", "P2");
                                    Thread.Sleep(500);
                                }
                            }
                            // The total is sent in hundredths of an amp, rounded, as two big-endian
                            // bytes; 3.25 A becomes 325, giving bytes 0x01 0x45.
                            Double current = Set_Current_A * 100;
                            byte High_Byte = (byte)(Convert.ToInt32(current) >> 8);
                            byte Low_Byte = (byte)(Convert.ToInt32(current) & 0xFF);
                            Total_Current_Frame[5] = High_Byte;
                            Total_Current_Frame[6] = Low_Byte;
                            // The frame is the shared Total_Current_Frame array, and its check
                            // bytes are filled in place before it is queued.
                            Total_Current_Frame = Fill_Check_Bytes(Total_Current_Frame);
                            Send_Data.Enqueue(Total_Current_Frame);
                            // If channel 2 is off and the total exceeds channel 1's limit, 0x03 is
                            // sent and the code waits 1 s before checking channel 3. For a 3 A
                            // request with limits of 2 A each, this sends 0x03.
                            if (!Enable_State_2 && Set_Current_A > Current_Rom[0])
                            {
                                Open_p(0x03);
                                Thread.Sleep(1000);
                            }

                            // When the total exceeds the first two limits and channel 3 is off,
                            // 0x07 is sent; a 5 A request with 2 A limits reaches this step.
                            if ((!Enable_State_3) && (Set_Current_A > Current_Rom[0] + Current_Rom[1]))
                            {
                                Open_p(0x07);
                                Thread.Sleep(500);
                            }

                            break;
                        }
            }
        }
    }
}
