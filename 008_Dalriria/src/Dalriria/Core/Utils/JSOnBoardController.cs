/*
 * Keeps the user's onboarding and no-activity settings in one shared customUserData instance,
 * updated by two kinds of message. A GetCustomUserData message carries a JSON dictionary that is
 * parsed into that instance; the page is then sent ShowOnBoard, and the no-activity timer may be
 * started. An OnBoardFunction message marks one step done, resends ShowOnBoard and pushes the
 * whole object back with SetCustomUserData. The single noActivityTimer is created at most once,
 * and stopNoActivity tears it down, either when activity is reported or after the timer fires.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Utils
{
    public class JSOnBoardController : IMessageListener
    {
        MessageManager messageManager = MessageManager.Shared;
        CustomUserData customUserData;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so noActivityTimerElapsed
        /// runs off the thread that delivers messages.
        /// </summary>
        private Timer noActivityTimer;

        long timerInterval = 1800000;        // 30 min default

        public string[] ListenTo { get; set; }

        public JSOnBoardController()
        {
            // These placeholder values are in effect until a GetCustomUserData message is parsed,
            // and they decide whether early OnBoardFunction messages are ignored.
            customUserData = new CustomUserData(false);
        }

        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.GetCustomUserData)
            {
                // JObject implements this interface, which is why the cast to JToken below works.
                // Data of any other type is ignored completely, and no ShowOnBoard reply is sent.
                if (msg.Data is IDictionary<string, JToken>)
                {
                    try
                    {
                        var json = msg.Data as JToken;
                        // The payload is read as two top-level properties in either order. For a
                        // JProperty, .First is its value. The property whose value text contains
                        // "show_onboard" is taken as the onboarding object, and the other one
                        // supplies the popup flag. If the flag comes first, the else branch takes
                        // Last as the onboarding object and First as the flag.
                        var json0 = json.First;
                        var json1 = json.Last;
                        JObject onboardingJson;

                        if (json0.First.ToString().Contains("show_onboard"))
                        {
                            onboardingJson = json0.First as JObject;
                            customUserData.ShowNoActivityPopup = json1.First.ToString().ToBoolean();
                        }
                        else
                        {
                            onboardingJson = json1.First as JObject;
                            customUserData.ShowNoActivityPopup = json0.First.ToString().ToBoolean();
                        }

                        JObject jsonSteps;

                        // The same order-independent choice is made inside the onboarding object.
                        // Here ToString is called on the JProperty itself, so the property name is
                        // part of the text. If the first property is show_onboard, the steps
                        // object is read from Last.
                        if (onboardingJson.First.ToString().Contains("steps_completed_status"))
                        {
                            jsonSteps = onboardingJson.First.First as JObject;
                        }
                        else
                        {
                            jsonSteps = onboardingJson.Last.First as JObject;
                        }

                        // A missing key or a failed `as` cast gives null here or above. Any
                        // exception this causes lands in the catch below.
                        customUserData.DesktopOnBoarding.ShowOnBoard = onboardingJson.Value<string>("show_onboard").ToBoolean();
                        customUserData.DesktopOnBoarding.StepsCompletedStatus.Screenshot = jsonSteps.Value<string>("screenshot").ToBoolean();
                        customUserData.DesktopOnBoarding.StepsCompletedStatus.Screencast = jsonSteps.Value<string>("screencast").ToBoolean();
                        customUserData.DesktopOnBoarding.StepsCompletedStatus.DragAndDrop = jsonSteps.Value<string>("drag_and_drop").ToBoolean();
                        customUserData.DesktopOnBoarding.StepsCompletedStatus.ViewFilePreview = jsonSteps.Value<string>("view_file_preview").ToBoolean();
                        customUserData.DesktopOnBoarding.StepsCompletedStatus.VisitWebDashboard = jsonSteps.Value<string>("visit_web_dashboard").ToBoolean();
                        customUserData.DesktopOnBoarding.StepsCompletedStatus.SetupDalriria = jsonSteps.Value<string>("setup_dalriria").ToBoolean();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        // On a malformed payload the defaults replace the parsed data and are also
                        // sent to the server. Processing then continues below with those defaults.
                        customUserData = new CustomUserData(false);
                        updateCustomUserDataOnServer();
                    }

                    // A null payload is sent when onboarding is off or when all six steps are
                    // complete. Otherwise the status object itself is sent.
                    if (customUserData.DesktopOnBoarding.ShowOnBoard)
                    {
                        if (customUserData.DesktopOnBoarding.StepsCompletedStatus.Screenshot &&
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.Screencast &&
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.DragAndDrop &&
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.ViewFilePreview &&
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.VisitWebDashboard &&
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.SetupDalriria)
                        {
                            messageManager.SendMessage(new JSMessage(JSMessageNames.ShowOnBoard, null));
                        }
                        else
                        {
                            messageManager.SendMessage(new JSMessage(JSMessageNames.ShowOnBoard, customUserData.DesktopOnBoarding.StepsCompletedStatus));
                        }
                    }
                    else
                    {
                        messageManager.SendMessage(new JSMessage(JSMessageNames.ShowOnBoard, null));
                    }

                    if (customUserData.ShowNoActivityPopup)
                    {
                        // This check stops repeated GetCustomUserData messages from starting a
                        // second timer. The timer keeps AutoReset true, so the elapsed handler
                        // itself disposes it after the first firing.
                        if (noActivityTimer == null)
                        {
                            noActivityTimer = new Timer();
                            noActivityTimer.Interval = timerInterval;
                            noActivityTimer.Elapsed += noActivityTimerElapsed;
                            noActivityTimer.Start();
                        }
                    }
                }
            }
            else if (msg.Name == JSMessageNames.OnBoardFunction)
            {
                // This early return ignores step reports once onboarding is off, including after
                // the setup step has been completed.
                if (!customUserData.DesktopOnBoarding.ShowOnBoard)
                    return;

                if (msg.Data is StepsCompletedFunctions)
                {
                    var data = (StepsCompletedFunctions)msg.Data;

                    // A completed step counts as activity, so it cancels any pending no-activity
                    // popup.
                    stopNoActivity();

                    // A value with no case here leaves the status unchanged, but the state is
                    // still resent and saved.
                    switch (data)
                    {
                        case StepsCompletedFunctions.Screenshot:
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.Screenshot = true;
                            break;
                        case StepsCompletedFunctions.Screencast:
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.Screencast = true;
                            break;
                        case StepsCompletedFunctions.DragAndDrop:
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.DragAndDrop = true;
                            break;
                        case StepsCompletedFunctions.ViewFilePreview:
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.ViewFilePreview = true;
                            break;
                        case StepsCompletedFunctions.VisitWebDashboard:
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.VisitWebDashboard = true;
                            break;
                        case StepsCompletedFunctions.SetupDalriria:
                            customUserData.DesktopOnBoarding.StepsCompletedStatus.SetupDalriria = true;
                            break;
                    }

                    // Finishing the "setup_dalriria" step ends onboarding whatever the other
                    // steps' status.
                    if (customUserData.DesktopOnBoarding.StepsCompletedStatus.SetupDalriria)
                    {
                        // Clearing this flag makes every later OnBoardFunction message return at
                        // the check at the top.
                        customUserData.DesktopOnBoarding.ShowOnBoard = false;
                        messageManager.SendMessage(new JSMessage(JSMessageNames.ShowOnBoard, null));
                    }
                    else
                    {
                        messageManager.SendMessage(new JSMessage(JSMessageNames.ShowOnBoard, customUserData.DesktopOnBoarding.StepsCompletedStatus));
                    }

                    // The full object is saved after every step, not only the field that changed.
                    updateCustomUserDataOnServer();
                }
                else
                {
                    // Null data reports activity only. It stops the timer without touching the
                    // steps, and data of any other type is ignored.
                    if (msg.Data == null)
                    {
                        stopNoActivity();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no timer exists, so in that case the popup flag is neither cleared nor
        /// saved. Exceptions from the teardown are swallowed, so the flag is still cleared and
        /// saved afterwards.
        /// </summary>
        private void stopNoActivity()
        {
            if (noActivityTimer != null)
            {
                try
                {
                    noActivityTimer.Elapsed -= noActivityTimerElapsed;
                    noActivityTimer.Stop();
                    noActivityTimer.Dispose();
                    noActivityTimer = null;
                }
                catch {}

                customUserData.ShowNoActivityPopup = false;
                updateCustomUserDataOnServer();
            }
        }

        private void updateCustomUserDataOnServer()
        {
            // The JSON string, not the object itself, becomes the message payload.
            string props = JsonConvert.SerializeObject(customUserData);

            messageManager.SendMessage(new JSMessage(JSMessageNames.SetCustomUserData, props));
        }

        /// <summary>
        /// After the popup message is sent, stopNoActivity disposes the timer and saves
        /// ShowNoActivityPopup as false, so the popup is sent once per timer.
        /// </summary>
        void noActivityTimerElapsed(object sender, EventArgs e)
        {
            messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNoActivityBoard));

            stopNoActivity();
        }
    }
}
