/*
 * Keeps the recording server's services alive. A thread-pool timer ticks every five seconds,
 * starts the log, record, storage and master services when they are stopped, and then asks
 * CheckServiceStatus whether the license, the network cards or the heartbeats call for action.
 * Heartbeat objects arrive over a named pipe and are stored in niwStatus, which CheckServiceStatus
 * reads. A network-change handler sets a flag that the same check consumes. A separate
 * StrgServerChecker kills the storage process after repeated failures. StartService must run after
 * construction to arm the timer, and StopService disarms it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using MSLib.MSInfo;
using MSLib.Win32API;
using MSLib.Control.Service;
using MSLib.Control.Application;
using MSLib.Diagnostics.NIW;
using CommonLib;
using CommonLib.Control;
using PipeLibrary;
using ServerCheck;
using CommonUtil;


namespace WatchDogService
{
    sealed class SystemControl
    {
        public const string ServiceName = "Recording Server Watchdog";
        public const string MasterServiceName = "Recording Server Master";
        public const string StorageServiceName = "Recording Server Storage";
        public const string RecordServiceName = "Recording Server Record";
        public const string LogServiceName = "Recording Server LogManager";
        public const string ArchiveServiceName = "Recording Server Archive";
        /// <summary>
        /// Shared by the storage-checker error count and the HA retry count; each acts only when
        /// its count exceeds 3, so on the fourth consecutive failure.
        /// </summary>
        const int MAX_RETRY_COUNT = 3;
        const int TRACE_ERROR = 3;
        const int TRACE_VERBOSE = 5;

        // 결과를 나타내는 비트 마스크.
        // 결과는 1개 이상의 위의 결과가 복합적으로 표시될 수 있음
        enum SERVICE_CHECK_RESULT
        {
            NORMAL = 0, // 정상 상태
            LICENSE_INVALID = 1 << 0, // 라이센스가 invalid
            CHANGED_NIC_ADDRESS = 1 << 1, // NIC 주소가 변경됨.
            CHANGED_NIC_COUNT = 1 << 2, // NIC 개수가 변경됨.
            /// <summary>
            /// CheckServiceStatus ORs together only the three heartbeat flags. LICENSE_INVALID and
            /// the NIC values are always returned alone, which is why OnTimerWatchdog can test them
            /// with ==.
            /// </summary>
            NO_HEARTBEAT_FROM_MASTER_SERVICE = 1 << 3, // Master Service 가 연결되어 있지 않음
            NO_HEARTBEAT_FROM_STORAGE_SERVICE = 1 << 4, // Storage Service 가 연결되어 있지 않음
            NO_HEARTBEAT_FROM_RECORD_SERVICE = 1 << 5, // Record Service가 연결되어 있지 않음
        };


        /// <summary>
        /// Started in StartService and started again by any timer tick that finds its status
        /// Stoped.
        /// </summary>
        WebViewer.PolicyServer m_policyServer = new WebViewer.PolicyServer();

        /// <summary>
        /// Constructed without a due time, so it does not fire until StartService calls Change; its
        /// callback runs on thread-pool threads.
        /// </summary>
        Timer m_hWatchdogTimer;
        /// <summary>
        /// Baseline NIC snapshot for CheckServiceStatus; null until the first check stores it, and
        /// replaced whenever a change is reported.
        /// </summary>
        List<NicInfo> m_lstNicInfo;

        NiwPipe niwPipe = new NiwPipe("WatchDog", false, 10);
        /// <summary>
        /// Latest heartbeat unit from each service. It is replaced with a new instance after a NIC
        /// change or a heartbeat restart, so timestamps from before the restart are not judged
        /// again.
        /// </summary>
        NiwStatus niwStatus = new NiwStatus();
        /// <summary>
        /// Sorted IPv4 address lists compared by the address-change handler; m_newNic is scratch
        /// and is emptied after every comparison.
        /// </summary>
        List<string> m_oldNic = new List<string>();
        List<string> m_newNic = new List<string>();

        bool m_isStartStorage = false;
        bool m_isStartMaster = false;
        bool m_isStartRecord = false;
        bool m_isStartLog = false;
        /// <summary>
        /// Counts storage starts that failed with -2. While it or installErrCount is nonzero, the
        /// finally block of OnTimerWatchdog leaves the longer or stopped timer schedule in place.
        /// </summary>
        int errCount = 0;
        /// <summary>
        /// Counts storage starts that failed with -1 or -3; the first failure delays the timer, and
        /// a later one stops it and asks for a reboot popup.
        /// </summary>
        int installErrCount = 0;

        StrgServerChecker strgServerChecker;
        /// <summary>
        /// Consecutive failed storage heartbeat checks, guarded by a lock on strgServerChecker.
        /// </summary>
        int m_nStrgServerCheckerErrCount = 0;

        /// <summary>
        /// Consecutive abnormal ticks in HA mode; reset by any normal tick and after each report to
        /// HAManager.
        /// </summary>
        int retryCount = 0;
        /// <summary>
        /// Set by the address-change handler and consumed, then cleared, by CheckServiceStatus,
        /// which turns it into CHANGED_NIC_ADDRESS.
        /// </summary>
        bool m_isNetworkIPAddressChange = false;
        /// <summary>
        /// Makes a tick return at once when the previous tick is still running, for example during
        /// its five-second sleeps.
        /// </summary>
        private bool OnTimerLock { get; set; }

        public SystemControl()
        {
            // Runs before any of the ini reads below.
            MSInfoManager.Initialize();
            
            niwPipe.OnReceive += niwPipe_OnReceive;

            // Storage 에 Heartbeat 체크 작업 시작
            try
            {
                // HeartBeatTime comes from the common section; a missing or unparsable value
                // throws, and the catch falls back to 180000 ms.
                int intervalTimeout = int.Parse(MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "HeartBeatTime"));
                strgServerChecker = new StrgServerChecker(intervalTimeout, 20000, 10000, 3);
            }
            catch (Exception)
            {
                strgServerChecker = new StrgServerChecker(180000, 20000, 10000, 3); //int interval = 180000;
            }

       		// The handler is attached here, before StartService starts the checker's timer, so no
       		// result is missed.
       		strgServerChecker.Event += StrgServerCheckerEvent;
			m_nStrgServerCheckerErrCount = 0;

            OnTimerLock = false;
            m_hWatchdogTimer = new Timer(OnTimerWatchdog);

            NetworkChange.NetworkAddressChanged +=  NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged +=  NetworkChange_NetworkAvailabilityChanged;
            // Builds the baseline address list that NetworkChange_NetworkAddressChanged compares
            // against.
            GetNicInfoList(m_oldNic);
        }

        ~SystemControl()
        {
            // Kill watch dog timer
            if (m_hWatchdogTimer != null)
            {
                // The timer is halted before it is disposed, so no further callbacks are queued.
                m_hWatchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
                m_hWatchdogTimer.Dispose();
                m_hWatchdogTimer = null;
            }
        }

		/// <summary>
		/// Counts consecutive failed storage checks and resets the count on any success. For
		/// example, three false results raise the count to 3, and a fourth raises it to 4, which is
		/// above MAX_RETRY_COUNT, so the count returns to 0 and the storage process is killed.
		/// </summary>
		void StrgServerCheckerEvent(CheckEventArgs e)
		{
            lock (strgServerChecker)
            {
			NVRUtil.OutputDebugString("StrgServerCheck Result : " + e.ResponseCode + " ErrCnt:"+ m_nStrgServerCheckerErrCount);
			if(e.ResponseCode == false)
			{
				m_nStrgServerCheckerErrCount++;
				if(m_nStrgServerCheckerErrCount > MAX_RETRY_COUNT)
				{
					m_nStrgServerCheckerErrCount = 0;
					NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Fail] StrgServerCheck HeartBeat TimeOut : KillWin32Process RSStorageService");
					Win32Service.KillWin32Process("RSStorageService.exe");
				}
			}
			else
			{
				m_nStrgServerCheckerErrCount = 0;
			}
			}
		}

        void niwPipe_OnReceive(byte[] array)
        {
            // The payload is deserialized and dispatched by runtime type; each branch stores the
            // latest unit of its kind in niwStatus.
            object o = PipeUtility.ObjectManager.BytesToObject(array);
            if (o is MasterHeartBeatUnit)
            {
                MasterHeartBeatUnit unit = o as MasterHeartBeatUnit;
                niwStatus.MasterHeartBeatUnit = unit;
                if (unit.DoRestartAllService)
                {
                    NVRUtil.OutputDebugString("[Request from MasterService] : Restart All Services");

                    // The timer is paused so a tick cannot start services halfway through this
                    // restart; it is re-armed at the normal five-second period afterwards.
                    m_hWatchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    Thread.Sleep(1 * 1000);

                    Win32Service.StopWin32Service(MasterServiceName);
                    Win32Service.StopWin32Service(StorageServiceName);
                    Win32Service.StopWin32Service(RecordServiceName);
                    Thread.Sleep(1 * 1000);
                    // All three services are stopped first, and after a one-second wait they are
                    // started in the order storage, master, record.
                    Win32Service.StartWin32Service(StorageServiceName);
                    Win32Service.StartWin32Service(MasterServiceName);
                    Win32Service.StartWin32Service(RecordServiceName);

                    m_hWatchdogTimer.Change(5 * 1000, 5 * 1000);
                }
            }
            else if (o is StorageHeartBeatUnit)
            {
                StorageHeartBeatUnit unit = o as StorageHeartBeatUnit;
                niwStatus.StorageHeartBeatUnit = unit;
                // The storage service can ask for the record process to be killed; a later timer
                // tick finds the record service stopped and starts it.
                if (unit.DoRestartRecord)
                {
                    NVRUtil.OutputDebugString("[Request from StorageService] : KillWin32Process RSRecordService.exe");
                    Win32Service.KillWin32Process("RSRecordService.exe");
                }
            }
            else if (o is RecordHeartBeatUnit)
            {
                RecordHeartBeatUnit unit = o as RecordHeartBeatUnit;
                niwStatus.RecordHeartBeatUnit = unit;
            }
            else if (o is NicInfoUnit)
            {
                NicInfoUnit unit = o as NicInfoUnit;
                niwStatus.NicInfoUnit = unit;
            }
        }


        /// <summary>
        /// Prepares and arms the watchdog. A failed port check or policy-server start is only
        /// logged, and startup continues.
        /// </summary>
        public void StartService()
        {
            m_isStartStorage = false;
            m_isStartMaster = false;
            
            if (!PortCheck.CheckServicePort())
            {
                NVRUtil.OutputDebugString("Fail : PortCheck.CheckServicePort");
            }

            if (!m_policyServer.Start())
            {
                NVRUtil.OutputDebugString("Fail : m_policyServer.Start()");
            }

            string mode = MSInfoManager.IniReadValue(MSInfoManager.WatchDogSession, "HA");
            // The NIC file is kept only when HA is "Y" (compared case-insensitively) and the file
            // already exists. For example, with HA set to "y" and no file, the file is
            // regenerated.
            if (!(string.Compare(mode, "Y", true) == 0 && File.Exists(MSInfoManager.NICInfoPath)))
            {
                RefreshNICInfoCfgFile();
            }
            else
            {
                NVRUtil.OutputDebugString("Skip to refresh NicInfo.ini - HA configuration is exist and NICInfo.ini file is exist");
            }

            //Update Install Config From Setup.ini to MediaServer.ini
            MSInfoManager.SetInstallConfig();

	        // The first tick comes five seconds after start, and ticks then repeat every five
	        // seconds.
	        m_hWatchdogTimer.Change(5 * 1000, 5 * 1000);
	        NVRUtil.OutputDebugString("Start Recording Server Watchdog Service");

			strgServerChecker.StartTimer(0);
        }

        public void StopService()
        {
            // Ends logging first, then stops the timer, the policy server and the storage checker.
            MSLib.Diagnostics.NIWDebug.EndLogFunc();
            m_hWatchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (!m_policyServer.Stop())
            {
                NVRUtil.OutputDebugString("Fail : m_policyServer.Stop()");
            }

            strgServerChecker.StopTimer();
            NVRUtil.OutputDebugString("Stop Recording Server Watchdog Service");
        }
        /// <summary>
        /// One watchdog tick: it starts stopped services in the order log, record, storage, master,
        /// then reacts to CheckServiceStatus. A stopped record, storage or master service, or any
        /// non-normal check result, marks the tick abnormal for HA counting even if the restart
        /// succeeds. Early returns inside the try still run the finally block, which releases
        /// OnTimerLock.
        /// </summary>
        void OnTimerWatchdog(object sender)
        {
            if (OnTimerLock)
            {
                NVRUtil.OutputDebugString("[WatchDogService] Already Processing WahtchdogTimer");
                return;
            }

            NVRUtil.OutputDebugString("[WatchDogService] Do Processing WahtchdogTimer");
            OnTimerLock = true;

            // Holds the result of the most recent start attempt; 0 means success.
            int errCode = 0;
            bool isAbnormal = false;
            try
            {
                // Log 서비스 체크
                if (m_policyServer.Status == WebViewer.PolicyStatus.Stoped)
                {
                    m_policyServer.Start();
                }
                // The log service is restarted but never counts toward isAbnormal.
                if (Win32Service.IsRunningWin32Service(LogServiceName) == false)
                {
                    if ((errCode = Win32Service.StartWin32Service(LogServiceName)) != 0)
                    {
                        NVRUtil.OutputDebugString("[WatchDogService] LogService Can't start - ErrCode." + errCode.ToString());
                        switch (errCode)
                        {
                            // Killing the process lets a later tick start the service again after
                            // -4.
                            case -4:	// Log Service Unavailable
                                // Log service didn't respond to start command
                                // Try to kill
                                Win32Service.KillWin32Process("RSLogManager.exe");
                                break;
                        }
                    }
                }

                if (Win32Service.IsRunningWin32Service(RecordServiceName) == false)
                {
                    isAbnormal = true;
                    if ((errCode = Win32Service.StartWin32Service(RecordServiceName)) == 0)
                    {
                        if (m_isStartRecord == false)
                            m_isStartRecord = true;
                    }
                    else
                    {
                        NVRUtil.OutputDebugString("[WatchDogService] RecordService Can't start - ErrCode." + errCode.ToString());
                        switch (errCode)
                        {
                            case -4: Win32Service.KillWin32Process("RSRecordService.exe"); break;
                        }
                    }
                }

                if (Win32Service.IsRunningWin32Service(StorageServiceName) == false)
                {
                    isAbnormal = true;
                    if ((errCode = Win32Service.StartWin32Service(StorageServiceName)) == 0)
                    {
                        if (m_isStartStorage == false)
                            m_isStartStorage = true;
                    }
                    else
                    {
                        NVRUtil.OutputDebugString("[WatchDogService] StorageService Can't start - ErrCode." + errCode.ToString());
                        switch (errCode)
                        {
                            case -4:	// Storage Service Unavailable
                                // Storage service didn't respond to start command
                                // Try to kill
                                Win32Service.KillWin32Process("RSStorageService.exe");
                                break;
                            // On the first -2, errCount becomes 1 and the timer is rescheduled to
                            // PendingTime milliseconds, or to 300000 when PendingTime is 0 or less
                            // or cannot be read. The tick then returns, so master and status
                            // checks are skipped. If the next attempt fails with -2 again, the
                            // timer is stopped for good and a reboot popup is requested.
                            case -2: // Already Storage is running Exception
                                if (this.errCount >= 1)
                                {
                                    // The finally block does not re-arm the timer here, because
                                    // errCount is nonzero.
                                    m_hWatchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    SendMessageToServiceExecutor("/Popup:Reboot");
                                    return;
                                }
                                else
                                {
                                    errCount++;
                                    NVRUtil.OutputDebugString("[WatchDogService] ErrCode.Exception ErrCount : " + this.errCount.ToString());
                                    try
                                    {
                                        int pendingTime = int.Parse(MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "PendingTime"));
                                        Debug.Write("PendingTime : " + pendingTime.ToString());
                                        if (pendingTime > 0)
                                            m_hWatchdogTimer.Change(pendingTime, pendingTime);
                                        else
                                            m_hWatchdogTimer.Change(5 * 60 * 1000, 5 * 60 * 1000);
                                    }
                                    catch
                                    {
                                        m_hWatchdogTimer.Change(5 * 60 * 1000, 5 * 60 * 1000);
                                    }
                                }
                                return;
                            case -3:
                            case -1:
                                // On the first -1 or -3, the timer is delayed by PendingTime, or
                                // by five minutes if it cannot be parsed, and the tick returns. A
                                // later failure stops the timer, asks for a reboot popup and
                                // breaks, so the rest of the tick still runs with the timer
                                // stopped.
                                if (this.installErrCount >= 1)
                                {
                                    m_hWatchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    SendMessageToServiceExecutor("/Popup:Reboot");
                                }
                                else
                                {
                                    this.installErrCount++;
                                    try
                                    {
                                        int pendingTime = int.Parse(MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "PendingTime"));
                                        m_hWatchdogTimer.Change(pendingTime, pendingTime);
                                    }
                                    catch
                                    {
                                        m_hWatchdogTimer.Change(5 * 60 * 1000, 5 * 60 * 1000);
                                    }
                                    return;
                                }
                                break;
                            case 1069: // LocalSystem 계정으로 로그온할 수 없습니다
                                // StorageServiceName equals the name CheckServiceReinstall tests
                                // for, so the storage service is reinstalled here after the logon
                                // check.
                                Diagnostics.LogOnUtil.CheckServiceLogonUser(StorageServiceName);
                                Diagnostics.LogOnUtil.CheckServiceReinstall(StorageServiceName);
                                break;
                            case 1053:
                                break;
                        }
                        // Reached by every failure path that does not return, so a different error
                        // code clears the -2 count.
                        errCount = 0;
                    }
                }

                if (Win32Service.IsRunningWin32Service(MasterServiceName) == false)
                {
                    isAbnormal = true;
                    if ((errCode = Win32Service.StartWin32Service(MasterServiceName)) == 0)
                    {
                        if (m_isStartMaster == false)
                            m_isStartMaster = true;
                    }
                    else
                    {
                        NVRUtil.OutputDebugString("[WatchDogService] MasterService Can't start - ErrCode." + errCode.ToString());
                        switch (errCode)
                        {
                            case -4: Win32Service.KillWin32Process("RSMasterService.exe"); break;
                        }
                    }
                }


                // Called on every tick that gets this far, including ticks where a service was
                // just started.
                SERVICE_CHECK_RESULT chkCode = CheckServiceStatus();

                if (chkCode == SERVICE_CHECK_RESULT.LICENSE_INVALID)
                {
                    isAbnormal = true;
                    NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Recording Server Service Licensing : Inactivated]");
                }
                else if (chkCode == SERVICE_CHECK_RESULT.CHANGED_NIC_ADDRESS
                    || chkCode == SERVICE_CHECK_RESULT.CHANGED_NIC_COUNT)
                {
                    isAbnormal = true;
                    if (chkCode == SERVICE_CHECK_RESULT.CHANGED_NIC_ADDRESS)
                        NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Don't Restart Recording Server Service : Changed NIC's Address]");
                    else
                        NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Don't Restart Recording Server Service : Changed NIC List's Count]");
                    // Services are not restarted for a NIC change. After a five-second pause,
                    // heartbeat history is discarded and the NIC file is refreshed under the same
                    // HA rule as StartService.
                    Thread.Sleep(5 * 1000);

                    niwStatus = new NiwStatus();
                    string mode = MSInfoManager.IniReadValue(MSInfoManager.WatchDogSession, "HA");
                    if (!(string.Compare(mode, "Y", true) == 0 && File.Exists(MSInfoManager.NICInfoPath)))
                    {
                        RefreshNICInfoCfgFile();
                    }
                    else
                    {
                        NVRUtil.OutputDebugString("Skip to refresh NicInfo.ini - HA configuration is exist and NICInfo.ini file is exist");
                    }
                }
                else if (chkCode != SERVICE_CHECK_RESULT.NORMAL)
                {
                    // Service 가 멈춘 것임. Service 가 멈추면 노티받을 수 없으므로 재시작이 필요함.

                    if ((chkCode & SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_MASTER_SERVICE) != 0)
                    {
                        // Each flagged service is stopped; unflagged services keep running.
                        isAbnormal = true;
                        NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Restart Recording Server Service : No Heartbeat from Master Service]");
                        Win32Service.StopWin32Service(MasterServiceName);
                    }
                    if ((chkCode & SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_STORAGE_SERVICE) != 0)
                    {
                        isAbnormal = true;
                        NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Restart Recording Server Service : No Heartbeat from Storage Service]");
                        Win32Service.StopWin32Service(StorageServiceName);
                    }
                    if ((chkCode & SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_RECORD_SERVICE) != 0)
                    {
                        isAbnormal = true;
                        NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Restart Recording Server Service : No Heartbeat from Record Service]");
                        Win32Service.StopWin32Service(RecordServiceName);
                    }

                    // Service 간 관계를 다시 연결해줘야 하기 때문에 Service 를 모두 종료 시켰다가 다시 재시작.
                    Thread.Sleep(5 * 1000);
                    // Heartbeat history is discarded before the restarts, so the old stale
                    // timestamps cannot trigger another restart on the next tick.
                    niwStatus = new NiwStatus();
                    if ((chkCode & SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_STORAGE_SERVICE) != 0)
                        Win32Service.StartWin32Service(StorageServiceName);
                    if ((chkCode & SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_MASTER_SERVICE) != 0)
                        Win32Service.StartWin32Service(MasterServiceName);
                    if ((chkCode & SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_RECORD_SERVICE) != 0)
                        Win32Service.StartWin32Service(RecordServiceName);
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged; the finally block still restores the schedule and
                // the lock.
                NVRUtil.OutputDebugString(TRACE_ERROR, this, e.ToString());
            }
            finally
            {
                // The five-second period is restored only when both storage error counters are
                // zero, so the delayed or stopped schedule from those paths survives this block.
                if (errCount == 0 && installErrCount == 0)
                    m_hWatchdogTimer.Change(5 * 1000, 5 * 1000);
                OnTimerLock = false;

                string mode = MSInfoManager.IniReadValue(MSInfoManager.WatchDogSession, "HA");
                if (string.Compare(mode, "Y", true) == 0)
                {
                    if (isAbnormal)
                        retryCount++;
                    else
                        retryCount = 0;

                    // For example, four abnormal ticks in a row raise retryCount to 4, which is
                    // above 3, so one TYPE_IS_ABNORMAL message goes to the HAManager pipe and the
                    // count restarts at 0.
                    if (retryCount > MAX_RETRY_COUNT)
                    {
                        MSEventUnit unit = new MSEventUnit();
                        unit.m_nCommand = MS_EVENT_TYPE.TYPE_IS_ABNORMAL;
                        byte[] bytData = PipeUtility.ObjectManager.ObjectToBytes(unit);
                        NiwPipe.Send("HAManager", bytData);
                        retryCount = 0;
                        NVRUtil.OutputDebugString(TRACE_VERBOSE, this, string.Format("[Send Message To HA Manager] : [{0}]", unit.m_nCommand.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Recording Server 각 Service 상태를 체크한다.
        /// Master, Storage, Record 간 Heartbeat 가 없으면 실패로 간주함.
        /// </summary>
        SERVICE_CHECK_RESULT CheckServiceStatus()
        {
            List<NicInfo> lstNicInfo = new List<NicInfo>();

            // License가 유효한지 체크함
            string invalidFilePath = @"c:\licencing_inactivated.log";
            // The marker file is checked before anything else, so while it exists no NIC or
            // heartbeat check runs.
            if (File.Exists(invalidFilePath) == true) {
                return SERVICE_CHECK_RESULT.LICENSE_INVALID;
            }

            // Nic 주소가 변경 되었는지 확인함
            _SystemInfo.GetNicInfoListFromOS(ref lstNicInfo);
            // The first call only records the baseline and falls through to the heartbeat checks.
            if (m_lstNicInfo == null)
                m_lstNicInfo = lstNicInfo;
            else
            {
                // A count change logs both lists, adopts the new list and returns.
                // m_isNetworkIPAddressChange is not cleared on this path, so it is still pending
                // on the next check.
                if (lstNicInfo.Count != m_lstNicInfo.Count)
                {
                    NVRUtil.OutputDebugString(string.Format("[Changed NIC Count] before[{0}] after[{1}]", m_lstNicInfo.Count, lstNicInfo.Count));
                    foreach (NicInfo item in m_lstNicInfo)
                    {
                        NVRUtil.OutputDebugString(string.Format(" ## Previous NicInfo Name[{0}] Mac[{1}] Ip[{2}]", item.m_strNIC, item.m_strMACAddress, item.m_strIPAddress));
                    }

                    foreach (NicInfo item in lstNicInfo)
                    {
                        NVRUtil.OutputDebugString(string.Format(" @@ Current NicInfo Name[{0}] Mac[{1}] Ip[{2}]",item.m_strNIC, item.m_strMACAddress, item.m_strIPAddress));
                    }
                    m_lstNicInfo = lstNicInfo;
                    return SERVICE_CHECK_RESULT.CHANGED_NIC_COUNT;
                }
                else
                {
                    bool isChanged = false;
                    foreach (NicInfo item in lstNicInfo)
                    {
                        bool isMatching = false;
                        foreach (NicInfo subItem in m_lstNicInfo)
                        {
                            if (item.m_strMACAddress == subItem.m_strMACAddress)
                            {
 
                                isMatching = true;
                                if (item.m_strIPAddress != subItem.m_strIPAddress)
                                {
                                    NVRUtil.OutputDebugString(string.Format("[Changed NIC Address] NicInfo Name[{0}] before[{1}] after[{2}]", item.m_strNIC, subItem.m_strIPAddress, item.m_strIPAddress));
                                    isChanged = true;
                                }
                                break;
                            }
                        }
                        if (!isMatching || isChanged)
                        {
                            if(!isMatching)
                                NVRUtil.OutputDebugString(string.Format("[Changed NIC Address] NicInfo Not Found Name[{0}] Ip[{1}]", item.m_strNIC, item.m_strIPAddress));
                            isChanged = true;
                            break;
                        }
                    }

                    // A pending address-change event forces this result even when the snapshots
                    // match.
                    if (isChanged || m_isNetworkIPAddressChange == true)
                    {
                        m_isNetworkIPAddressChange = false;
                        m_lstNicInfo = lstNicInfo;
                        return SERVICE_CHECK_RESULT.CHANGED_NIC_ADDRESS;
                    }
                }
            }

            
            SERVICE_CHECK_RESULT res = SERVICE_CHECK_RESULT.NORMAL;
            

            // Service Check
			
            uint now = ExternClass.GetTickCount();
            // A time of 0 means no heartbeat has been received yet, so that service is skipped.
            // Limits are 5 minutes for master, 30 for storage and 2 for record; for example, a
            // master heartbeat at tick 1000000 checked at 1400000 is 400000 ms old, which sets the
            // master flag.
            if (niwStatus.MasterHeartBeatUnit.time != 0 && now - niwStatus.MasterHeartBeatUnit.time > 5 * 60 * 1000 /*5 MIN*/)
			{
                res |= SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_MASTER_SERVICE;
			}

            if (niwStatus.StorageHeartBeatUnit.time != 0 && now - niwStatus.StorageHeartBeatUnit.time > 30 * 60 * 1000 /*30 MIN*/)
			{
                res |= SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_STORAGE_SERVICE;
            }

            if (niwStatus.RecordHeartBeatUnit.time != 0 && now - niwStatus.RecordHeartBeatUnit.time > 2 * 60 * 1000 /*2 MIN*/)
            {
                res |= SERVICE_CHECK_RESULT.NO_HEARTBEAT_FROM_RECORD_SERVICE;
            }
			
            if (res != SERVICE_CHECK_RESULT.NORMAL)
                return res;

            return SERVICE_CHECK_RESULT.NORMAL;
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // GetNicInfoList appends to the list, so m_newNic must be empty here; the Clear at the
            // end of this method keeps it that way.
            GetNicInfoList(m_newNic);
            // Both lists are sorted, so the element-wise comparison ignores the order in which
            // interfaces were reported.
            if (!m_oldNic.SequenceEqual(m_newNic))
            {
                NVRUtil.OutputDebugString(string.Format("###### NetworkChange_NetworkAddressChanged   old[{0}] ", string.Join(", ", m_oldNic.ToArray())));
                NVRUtil.OutputDebugString(string.Format("###### NetworkChange_NetworkAddressChanged   new[{0}] ", string.Join(", ", m_newNic.ToArray())));

                m_isNetworkIPAddressChange = true;                
                // A copy is taken because m_newNic is cleared just below.
                m_oldNic = new List<string>(m_newNic);
                
            }
            m_newNic.Clear();
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Each availability change is only logged and written to the Windows event log;
            // nothing is restarted.
            if (e == null) return;

            if (e.IsAvailable)
            {
                NVRUtil.OutputDebugString("####NetworkChange_NetworkAvailabilityChanged - Network connect");
                Utility.WriteWindowEventLog(EVENT_ID_MEDIA_SERVER.SYSTEM_NETWORK_CONNECTED_LAN_CABLE);
            }
            else
            {
                NVRUtil.OutputDebugString("####NetworkChange_NetworkAvailabilityChanged - Network disconnect");
                Utility.WriteWindowEventLog(EVENT_ID_MEDIA_SERVER.SYSTEM_NETWORK_DISCONNECTED_LAN_CABLE);
            }
        }

        #region Send Message To Server Utility
        /// <summary>
        /// Sends a text command to the ServiceExecutor program, which listens on loopback TCP port
        /// 7998. When no window with that title is found, the program is launched first. Connect
        /// and send failures are logged and end the call; any other exception, including a failed
        /// launch, is swallowed by the outer catch. The only command sent in this file is
        /// /Popup:Reboot.
        /// </summary>
        void SendMessageToServiceExecutor(string strCmd)
        {
            try
            {
                IntPtr hHandle = ExternClass.FindWindow(null, "ServiceExecutor");
                if (hHandle == IntPtr.Zero)
                {
                    string strFilePath = MSInfoManager.Path + "Bin\\Service\\ServiceExecutor.exe";
                    ApplicationLoader.PROCESS_INFORMATION pi;
                    ApplicationLoader.StartProcessAndBypassUAC(strFilePath, out pi);
                }

                IPEndPoint IP = null;
                Socket newsock = null;
                try
                {

                    IP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 7998);
                    newsock = new Socket(AddressFamily.InterNetwork,
                                    SocketType.Stream, ProtocolType.Tcp);
                    newsock.Connect(IP);

                    ASCIIEncoding asen = new ASCIIEncoding();
                    // The command is sent as raw ASCII bytes with no length prefix or terminator,
                    // and the socket is closed right after.
                    byte[] byteMessage = asen.GetBytes(strCmd);
                    newsock.Send(byteMessage);

                    newsock.Close();
                }
                catch (Exception e)
                {
                    NVRUtil.OutputDebugString(TRACE_ERROR, this, "[Fail] Send " + strCmd + " To ServiceExecutor : " + e.Message);
                    if (newsock != null) newsock.Close();
                    newsock = null;
                    return;
                }
            }
            catch
            {
            }
        }
        #endregion

        #region Nic Info Configration
        // NicInfo.ini 정보를 갱신한다.
        public void RefreshNICInfoCfgFile()
        {
            // Overwrites the NIC file with one line per card from the OS, in the form
            // dhcp|mac|name|ip|mask|gateway, creating the config folder when needed.
            List<string> lstNicInfo = new List<string>();

            if (!Directory.Exists(MSInfoManager.ConfigPath))
            {
                Directory.CreateDirectory(MSInfoManager.ConfigPath);
            }

            string strWDIP1 = MSInfoManager.IniReadValue(MSInfoManager.WatchDogSession, "IP1");
            int i = 0;
            List<NicInfo> lstNic = new List<NicInfo>();
            _SystemInfo.GetNicInfoListFromOS(ref lstNic);
            foreach (NicInfo item in lstNic)
            {
                i = i + 1;
                if (lstNic.Count == i && strWDIP1 != "0.0.0.0") item.m_strIPAddress = strWDIP1;
                string strInfo = string.Format("{0}|{1}|{2}|{3}|{4}|{5}",
                                                item.m_nUseDHCP, item.m_strMACAddress, item.m_strNIC,
                                                item.m_strIPAddress, item.m_strSubnetMask, item.m_strGateway);

                lstNicInfo.Add(strInfo);
            }

            File.WriteAllLines(MSInfoManager.NICInfoPath, lstNicInfo);
        }

        void GetNicInfoList(List<string> lstNic)
        {
            string strIpAddress = "";
            string strMacAddress = "";
            NetworkInterface[] aNics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface item in aNics)
            {
                if (item.OperationalStatus == OperationalStatus.Up)
                {
                    UnicastIPAddressInformationCollection aIpAddrCol = item.GetIPProperties().UnicastAddresses;
                    foreach (UnicastIPAddressInformation ipAddr in aIpAddrCol)
                    {   
                        strMacAddress = item.GetPhysicalAddress().ToString();
                        strIpAddress = ipAddr.Address.ToString();
                        if (strIpAddress != "0.0.0.0" && strMacAddress != "" && ipAddr.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            lstNic.Add(strIpAddress);
                        }
                    }
                }
            }
            lstNic.Sort();
        }
        #endregion
    }
}
