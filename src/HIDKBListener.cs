/*
 * Captures keyboard input by polling every key listed in HIDKeys on a background thread, and
 * reports each burst of presses to HidData subscribers as a string of hex character codes.
 * Register starts the polling thread on the shared instance returned by Instance(), and Unregister
 * clears the flag that keeps the thread looping. The thread buffers key codes, each preceded by
 * any Shift, Ctrl or Alt pressed with it, until 200 ms pass without a new press. It then raises
 * the private HID_Data event, whose handler converts the codes with ToAscii. A burst is passed on
 * only if this process's main window was in the foreground at one of its presses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NGScannerCommunication
{
    public class HIDKBListener
    {
        private class hidDataArgs : EventArgs
        {
            public hidDataArgs(List<int> dataList)
            {
                HIDEventData = dataList;
            }

            /// <summary>
            /// Copies only the first length entries, so the array may be larger than the data it
            /// holds.
            /// </summary>
            public hidDataArgs(int[] dataArray, int length)
            {
                List<int> temp = new List<int>();

                for (int index = 0; index < length; index++)
                {
                    temp.Add(dataArray[index]);
                }

                HIDEventData = temp;
            }

            public List<int> HIDEventData
            {
                get;
                private set;
            }
        }

        private delegate void hidDataEventHandler(object sender, hidDataArgs e);//goes to HID_Data method

        public delegate void hidDataEventExternalHandler(object sender, HIDDataEventArgs e);

        /// <summary>
        /// Created lazily by Instance() without a lock, so the first call should come from one
        /// thread.
        /// </summary>
        private static HIDKBListener instance;

        [DllImport("User32.dll")]//.NET imports to get thread information and keyboard HID data
        private static extern short GetAsyncKeyState(Keys vKey);
        [DllImport("User32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        [DllImport("User32.dll")]
        static extern int ToAscii(
           int uVirtKey,
           int uScanCode,
           byte[] lpbKeyState,
           [Out] byte[] lpChar,
           int uFlags
           );
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// True from the moment Register starts the thread until the thread leaves its loop.
        /// Register waits on this flag so that a second polling thread does not start while the old
        /// one is still finishing.
        /// </summary>
        private bool listnerRunning;

        private bool registered;
        public bool Registered
        {
            get
            {
                return registered;
            }
        }

        private event hidDataEventExternalHandler hidData;
        public event hidDataEventExternalHandler HidData
        {
            add
            {
                hidData += value;
            }
            remove
            {
                hidData -= value;
            }
        }

        private event hidDataEventHandler HID_Data;

        private HIDKBListener()
        {
            HID_Data += new hidDataEventHandler(HIDKBListener_hidData);//start the watcher(method) for hid event;
        }

        ~HIDKBListener()
        {
            HID_Data -= new hidDataEventHandler(HIDKBListener_hidData);
        }

        public static HIDKBListener Instance()
        {
            if (instance == null)
                instance = new HIDKBListener();

            return instance;
        }

        /// <summary>
        /// If a previous thread is still finishing after Unregister, this checks up to 8 times with
        /// 500 ms sleeps, about 4 seconds in all, and returns false if that thread is still
        /// running. Both flags are set before the new thread starts, so the thread's loop condition
        /// already holds when it begins. Calling this while registered just returns true.
        /// </summary>
        public bool Register()
        {
            if (registered == false)
            {
                for(int wait = 0; wait < 8; wait++)
                {
                    if (listnerRunning == true)
                        Thread.Sleep(500);
                    else
                    {
                        registered = true;
                        listnerRunning = true;
                        Thread thread = new Thread(hidListener)
                        {
                            IsBackground = true,
                            Priority = ThreadPriority.Highest,
                            Name = "Keyboard Data Listener"
                        };
                        thread.Start();//thread listener that listens to keyboard data subscribed HID events type
                        return true;
                    }
                }

                return false;
            }
            else
                return true;

        }


        /// <summary>
        /// Only clears the flag. The thread notices at the end of its current pass and then resets
        /// listnerRunning, which lets a later Register start a new thread.
        /// </summary>
        public void Unregister()
        {
            registered = false;
        }

        /// <summary>
        /// Runs synchronously on the polling thread, so HidData subscribers are also called on that
        /// thread.
        /// </summary>
        private void HIDKBListener_hidData(object sender, hidDataArgs e)
        {
                string hidString = string.Empty;
                List<int> keyVals = e.HIDEventData;
                int keyIndex = 0;
                // Key-state array in the form ToAscii expects, indexed by virtual-key code; a
                // value of 0x80 marks a key as held.
                byte[] keyStates = new byte[256];
                while (keyIndex < keyVals.Count)
                {
                    int currKeyVal = keyVals[keyIndex];
                    // A modifier code only marks its key as held for the key that follows, and
                    // produces no character itself. Example: [ShiftKey, 65] sets keyStates[16] and
                    // then asks ToAscii for the shifted character of key 65. The states are reset
                    // after each non-modifier key.
                    if (currKeyVal == (int)Keys.ShiftKey)
                    {
                        keyStates[(int)Keys.ShiftKey] = 0x80;
                        keyIndex++;
                        continue;
                    }
                    else if (currKeyVal == (int)Keys.ControlKey)
                    {
                        keyStates[(int)Keys.ControlKey] = 0x80;
                        keyIndex++;
                        continue;
                    }
                    else if (currKeyVal == (int)Keys.Menu)
                    {
                        keyStates[(int)Keys.Menu] = 0x80;
                        keyIndex++;
                        continue;
                    }
                    else
                    {
                        byte[] lpChar = new byte[2];
                        int charsRead = ToAscii(currKeyVal, 0, keyStates, lpChar, 0);
                        // Only a result of exactly one character is kept, written as 0x plus two
                        // lowercase hex digits and a space, for example "0x41 ". Keys that give no
                        // character or two characters add nothing. This is the format
                        // RSMScannerBarcodeDataArgs.processHexBuffer parses.
                        if (charsRead == 1)
                        {
                            hidString += "0x" + lpChar[0].ToString("x2") + " ";
                        }

                        keyStates = new byte[256];
                        keyIndex++;
                    }
                }

                if (hidData != null)
                {
                    hidData(this, new HIDDataEventArgs(hidString));//finally, call HID data event handler with our data string.
                }
        }

        /// <summary>
        /// Where a key is followed by two Shift codes, swaps the key with the first Shift so that
        /// the Shift comes before it. For example, [65, 16, 16] becomes [16, 65, 16]. Lists shorter
        /// than three are left unchanged.
        /// </summary>
        private void cleanHIDDataList(ref List<int> dataList)
        {
            if (dataList.Count < 3)
                return;

            for (int index = 0; index < dataList.Count - 2; index++)//if data list has 3 or more elements
            {
                if (dataList[index+1] == (int)Keys.ShiftKey && dataList[index+2] == (int)Keys.ShiftKey)
                {
                    dataList[index + 1] = dataList[index];
                    dataList[index] = (int)Keys.ShiftKey;
                }
            }
        }
       
        private void hidListener()
        {
            bool keyEvntFound = false;//we will listen to data only on NG Applications
            DateTime timeout = DateTime.Now;
            bool firstRun = true;

            List<int> hidEventsData = new List<int>();
            Array eventHIDTypes = Enum.GetValues(typeof(HIDKeys));
            do
            {
                foreach (int keyVal in eventHIDTypes)
                {//press has happened as keyState = 1 or -32767 
                    int keyState = GetAsyncKeyState(keyVal);
                    // GetAsyncKeyState returns 1 when the key was pressed since the previous call
                    // and is now up, and -32767 (0x8001) when it was pressed and is still down. A
                    // key that is merely still held (0x8000) is not counted again.
                    if (keyState == 1 || keyState == -32767)
                    {
                        if (keyEvntFound == false)//if this is not a NG application, we dont care related data,skip this code
                        {
                            keyEvntFound = (Process.GetCurrentProcess().MainWindowHandle == GetForegroundWindow());//is this our process?
                        }                        
                        
                        // Modifiers are recorded just before the key they came with, which is the
                        // order HIDKBListener_hidData relies on to apply them.
                        int modifierState;
                        modifierState = GetAsyncKeyState((int)Keys.ShiftKey);
                        if (modifierState == 1 || modifierState == -32767)
                        {
                            hidEventsData.Add((int)Keys.ShiftKey);
                        }
                        modifierState = GetAsyncKeyState((int)Keys.ControlKey);
                        if (modifierState == 1 || modifierState == -32767)
                            hidEventsData.Add((int)Keys.ControlKey);

                        modifierState = GetAsyncKeyState((int)Keys.Menu);
                        if (modifierState == 1 || modifierState == -32767)
                            hidEventsData.Add((int)Keys.Menu);

                        hidEventsData.Add(keyVal);//the keyval 
                        // Each press pushes the end of the burst 200 ms further out, so a burst
                        // closes only after 200 ms with no new press.
                        timeout = DateTime.Now.AddMilliseconds(200);//wait upto 200 ms to listen key events 
                    }
                }

                Thread.Sleep(1);//lol exact timing is not important here.

                if (hidEventsData.Count > 0 && timeout < DateTime.Now)//200 ms waiting for the key code to be dispatched by windows/librarty or connectivity framework
                {
                    if (HID_Data != null)
                    {
                        if (keyEvntFound)
                        {
                            if (firstRun)
                            {
                                firstRun = false;
                                continue;
                            }
                            // The list itself is passed, not a copy. It is cleared right after the
                            // handler returns, which works only because the handler runs
                            // synchronously.
                            HID_Data(this, new hidDataArgs(hidEventsData));
                        }
                    }
                    // Bursts that are not delivered, because no handler is attached or the window
                    // was not in the foreground, are dropped here too.
                    hidEventsData.Clear();
                    keyEvntFound = false;
                }
            } while (registered);
            listnerRunning = false;//on thread shut down
        }
        



    }
}
