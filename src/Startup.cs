/*
 * Starts the program by creating the main form and running the Windows Forms message loop on it,
 * keeping the form in a static field so other methods can reach it. CoolStart sets the
 * registration state by comparing values read through RegReader, then writes the result into
 * RegReader's CoolVal, CoolBeans and CoolName fields, showing message boxes whenever it falls back
 * to demo mode.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace Cortex;

static class Startup
{
    /// <summary>
    /// Only StartApplication sets this, and KillCrap dereferences it, so KillCrap must run after
    /// the form exists.
    /// </summary>
    public static Form1 frmMain;

    public static void Main()
    {
        StartApplication();
    }

    public static object ShowSplashScreen()
    {
        return null;
    }

    public static object StartApplication()
    {
        frmMain = new Form1();
        // This call blocks until the main form closes, so the return below runs only after the
        // message loop ends.
        Application.Run(frmMain);
        return null;
    }

    public static object KillCrap()
    {
        frmMain.Dispose();
        GC.Collect();
        return null;
    }

    public static object CoolStart()
    {
        string f;

        // An empty user ID and an empty short user name lead to the same demo defaults and the
        // same two notices.
        if (string.IsNullOrEmpty(RegReader.GetUserID()))
        {
            RegReader.CoolVal = "00000";
            RegReader.CoolBeans = false;
            RegReader.CoolName = "N/A";
            Interaction.MsgBox("You must enter a user name under 'Settings/Owner Information' before this software can be registered.", MsgBoxStyle.Information, "Notice");
            Interaction.MsgBox("This software is not registered and is running in DEMO mode!  NOTE : The demo version is restricted to 10 neuron nodes per brain file.", MsgBoxStyle.Exclamation, "UNREGISTERED!");
        }
        else if (string.IsNullOrEmpty(RegReader.GetUserNameShort()))
        {
            RegReader.CoolVal = "00000";
            RegReader.CoolBeans = false;
            RegReader.CoolName = "N/A";
            Interaction.MsgBox("You must enter a user name under 'Settings/Owner Information' before this software can be registered.", MsgBoxStyle.Information, "Notice");
            Interaction.MsgBox("This software is not registered and is running in DEMO mode!  NOTE : The demo version is restricted to 10 neuron nodes per brain file.", MsgBoxStyle.Exclamation, "UNREGISTERED!");
        }
        else
        {
            f = RegReader.ReadFileValue();
            // Registration needs the first five characters of the file value to equal the user
            // value exactly, and any mismatch falls back to demo.
            if (f.Substring(0, 5) == RegReader.GetUserValue())
            {
                RegReader.CoolName = RegReader.GetUserNameShort();
                RegReader.CoolVal = RegReader.GetUserValue();
                RegReader.CoolBeans = true;
            }
            else
            {
                RegReader.CoolName = "N/A";
                RegReader.CoolVal = "00000";
                RegReader.CoolBeans = false;
                Interaction.MsgBox("This software is not registered and is running in DEMO mode!  NOTE : The demo version is restricted to 10 neuron nodes per brain file.", MsgBoxStyle.Exclamation, "UNREGISTERED!");
            }
        }
        return null;
    }
}
