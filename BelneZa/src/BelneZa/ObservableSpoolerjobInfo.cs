/*
 * Wraps one print spooler job as string properties that a view can bind to and display. The
 * CommunityToolkit generator turns each [ObservableProperty] field into a public property that
 * raises change notifications. The second constructor fills them from a spoolInfo by formatting
 * its numbers and time and translating its state through LanguageManager; the empty constructor
 * leaves every property as "".
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SpoolerInformation;
using CaptionInformation;


namespace BelneZa
{


    public partial class ObservableSpoolerJobInfo : ObservableObject
    {


        /// <summary>
        /// The generated property drops the underscore and capitalizes, so _printer becomes
        /// Printer, which the constructor sets.
        /// </summary>
        [ObservableProperty]
        private string _printer = "";

        [ObservableProperty]
        private string _job = "";

        [ObservableProperty]
        private string _pages = "";

        [ObservableProperty]
        private string _size = "";

        [ObservableProperty]
        private string _startedAt = "";

        [ObservableProperty]
        private string _status = "";


        public ObservableSpoolerJobInfo()
        {


        }


        public ObservableSpoolerJobInfo(spoolInfo info)
        {


            this.Printer = info.printerName;
            this.Job = info.jobName;

            this.Pages = info.pages.ToString();
            // The n0 format adds group separators and no decimals, so 1234567 shows as "1,234,567"
            // under an English culture.
            this.Size = String.Format("{0:n0}", info.size);
            this.StartedAt = info.startTime.ToString();


            switch (info.state)
            {

                case spoolState.await:
                    this.Status = LanguageManager.GetTranslation("Await");
                    break;

                case spoolState.awaitLock:
                    this.Status = LanguageManager.GetTranslation("AwaitLock");
                    break;

                case spoolState.connecting:
                    this.Status = LanguageManager.GetTranslation("Connecting");
                    break;

                case spoolState.done:
                    this.Status = LanguageManager.GetTranslation("Done");
                    break;

                case spoolState.error:
                    this.Status = LanguageManager.GetTranslation("Error");
                    break;

                case spoolState.printerError:
                    this.Status = LanguageManager.GetTranslation("PrinterError");
                    break;

                case spoolState.printing:
                    this.Status = LanguageManager.GetTranslation("Printing");
                    break;

                default:
                    // States not listed above get this literal text, which is not passed through
                    // LanguageManager.
                    this.Status = "Unknown";
                    break;

            }

        }

    }

}
