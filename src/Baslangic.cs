/*
 * Manages a scheduled task named DPIKalkan that starts this executable with --tray at the current
 * user's logon. Schtasks is the one helper: it runs schtasks.exe without a window and returns its
 * output and exit code. Query, run, create and delete each pass an argument string to it and treat
 * exit code 0 as success. Kur writes the task definition to a temporary XML file, registers it and
 * then deletes the file. Failures become false or are ignored rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace DPIKalkan
{
    public static class Baslangic
    {
        private static string Schtasks(string args, out int kod)
        {
            ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to the end before standard error, and both reads block
                // until the streams close.
                string ciktı = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                // If the process is still running after 15 seconds, reading ExitCode throws, and
                // each caller catches that.
                p.WaitForExit(15000);
                kod = p.ExitCode;
                return ciktı;
            }
        }

        public static bool GorevVarMi()
        {
            try { int k; Schtasks("/query /tn \"DPIKalkan\"", out k); return k == 0; }
            catch { return false; }
        }

        public static bool GoreviCalistir()
        {
            try { int k; Schtasks("/run /tn \"DPIKalkan\"", out k); return k == 0; }
            catch { return false; }
        }

        public static bool Kur()
        {
            try
            {
                string kullanici;
                // The fully qualified account name is used for both the trigger and the principal.
                // The task therefore fires only at this user's logon and runs as them.
                using (WindowsIdentity id = WindowsIdentity.GetCurrent()) kullanici = id.Name;
                string exe = Assembly.GetExecutingAssembly().Location;
                // The user name and exe path pass through SecurityElement.Escape, so characters
                // such as & or < cannot break the XML. The logon trigger waits 5 seconds.
                // HighestAvailable runs the task elevated when the account has admin rights.
                // IgnoreNew stops a second copy from starting, and PT0S removes the run-time
                // limit.
                string xml =
"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
"  <RegistrationInfo><Description>DPI Kalkan arka plan koruması</Description></RegistrationInfo>\n" +
"  <Triggers>\n" +
"    <LogonTrigger><Enabled>true</Enabled><UserId>" + SecurityElement.Escape(kullanici) + "</UserId><Delay>PT5S</Delay></LogonTrigger>\n" +
"  </Triggers>\n" +
"  <Principals>\n" +
"    <Principal id=\"Author\"><UserId>" + SecurityElement.Escape(kullanici) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>\n" +
"  </Principals>\n" +
"  <Settings>\n" +
"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n" +
"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n" +
"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
"    <AllowHardTerminate>true</AllowHardTerminate>\n" +
"    <StartWhenAvailable>true</StartWhenAvailable>\n" +
"    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\n" +
"    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand>\n" +
"    <Enabled>true</Enabled>\n" +
"    <Hidden>false</Hidden>\n" +
"    <RunOnlyIfIdle>false</RunOnlyIfIdle>\n" +
"    <WakeToRun>false</WakeToRun>\n" +
"    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n" +
"    <Priority>4</Priority>\n" +
"  </Settings>\n" +
"  <Actions Context=\"Author\">\n" +
"    <Exec><Command>\"" + SecurityElement.Escape(exe) + "\"</Command><Arguments>--tray</Arguments></Exec>\n" +
"  </Actions>\n" +
"</Task>";
                string yol = Path.Combine(Path.GetTempPath(), "dpikalkan-gorev.xml");
                // Encoding.Unicode writes UTF-16, matching the encoding declared in the XML
                // header.
                File.WriteAllText(yol, xml, Encoding.Unicode);
                // /f replaces any existing task of the same name, so Kur can be run again safely.
                int k; string ciktı = Schtasks("/create /tn \"DPIKalkan\" /xml \"" + yol + "\" /f", out k);
                // A failed delete is ignored so that it cannot change the result of the
                // registration.
                try { File.Delete(yol); } catch { }
                if (k != 0) Gunluk.Yaz("Görev kurulamadı: " + ciktı);
                return k == 0;
            }
            catch (Exception e) { Gunluk.Yaz("Görev kurulamadı: " + e); return false; }
        }

        public static void Sil()
        {
            // The exit code is ignored, so the caller cannot tell whether a task existed.
            try { int k; Schtasks("/delete /tn \"DPIKalkan\" /f", out k); } catch { }
        }
    }
}
