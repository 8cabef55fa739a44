/*
 * Holds plain data types for printer redirect test and status replies, redirect user credentials,
 * printer details and progress text, plus an abstract authenticated AES base class. PrinterDetails
 * is built empty, from a PrinterInfo (optionally parsing its address), or from an id, description
 * and driver list. AuthenticatedAes fixes a 128-bit block and 128–256-bit keys. Its Create methods
 * resolve an implementation by name through CryptoConfig2, and the "as" cast yields null when the
 * created object is not an AuthenticatedAes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;
using jWin32.User32;
using print;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MultiPCLoginAutomation;

using InstallerUtils;



namespace PrinterInformation
{
	public class PrinterRedirectTestRsp
	{
		public string mfg;
		public string drvName;
		public string hwId;
		public string pdl;
	}

	public class PrinterRedirectUser
	{
		public string tenantID;
		public string userName;
		public string userToken;
	}

	public class PrinterRedirectStatusRsp
	{
		public
		uint JobId;
		public string pPrinterName;
		public string pMachineName;
		public string pStatus;
		public
		uint Status;
		public
		uint Priority;
		public
		uint Position;
		public
		uint TotalPages;
		public
		uint PagesPrinted;
	}


	public class PrinterDetails
	{
		public string signId;
		public string model;
		public string name;
		public bool active;
		public printerType type;
		public string location;
		public NetworkAddress ipAddress;
		public bool defaultMono;
		public bool defaultDuplex;
		public int driverIndex;
		public List<PrinterDriverInfo> drivers;
		public Exception error;
		/// <summary>
		/// Json.NET writes and reads status as the enum member name instead of its number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public PrinterStatus status;

		public bool selected;

		/// <summary>
		/// Returns name, which stays null for an instance made with the parameterless constructor.
		/// </summary>
		public override string ToString()
		{
			return name;
		}

		/// <summary>
		/// Starts with an empty driver list so that drivers is never null here; other fields keep
		/// their defaults.
		/// </summary>
		public PrinterDetails()
		{
			drivers = new List<PrinterDriverInfo>();
		}

		public PrinterDetails(PrinterInfo prt, bool useIpAddress = false)
		{
			signId = prt.signId;
			model = prt.model;
			name = prt.name;
			active = prt.active;
			type = prt.type;
			location = prt.location;

			// When useIpAddress is false, ipAddress stays null. A null or empty source address
			// gives a default NetworkAddress instead of being parsed.
			if (useIpAddress)
			{
				if (String.IsNullOrEmpty(prt.ipAddress))
					ipAddress = new NetworkAddress();
				else
					ipAddress = NetworkAddress.Parse(prt.ipAddress, false);
			}

			driverIndex = 0;
			// Assigns the same list reference as prt.driverInfo, so changes through either one
			// show in both.
			drivers = prt.driverInfo;
			defaultMono = prt.defaultMono;
			defaultDuplex = prt.defaultDuplex;
			selected = false;
		}

		public PrinterDetails(string _signId, string _desc, List<PrinterDriverInfo> _drv)
		{
			signId = _signId;
			name = _desc;
			driverIndex = 0;
			drivers = _drv;
			// This constructor marks the printer selected, unlike the PrinterInfo constructor,
			// which sets it to false.
			selected = true;
		}
	}

	public class Progress
	{
		public string StatusText;
		public int StatusValue;
		public Progress()
		{
		}
	}


}

namespace Security.Cryptography
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;

    /// <summary>
    /// Represents the abstract base class from which all implementations of the authenticated AES encryption and decryption algorithm must inherit.
    /// </summary>
    public abstract class AuthenticatedAes : AuthenticatedSymmetricAlgorithm
    {
        // constructors
        protected AuthenticatedAes()
        {
            LegalBlockSizesValue = s_legalBlockSizes;
            LegalKeySizesValue = s_legalKeySizes;
            // The 256-bit default key fits the legal range below: 128 to 256 bits in 64-bit steps,
            // which allows 128, 192 or 256.
            BlockSizeValue = 128;
            KeySizeValue = 256;
        }

        // new to derived class

        public static AuthenticatedAes Create()
        {
            // Looks up the type's own name, "AuthenticatedAes", as the algorithm name.
            return Create(typeof(AuthenticatedAes).Name);
        }

        public static AuthenticatedAes Create(string algorithm)
        {
            if (algorithm == null)
                throw new ArgumentNullException("algorithm");
            return (CryptoConfig2.CreateFromName(algorithm) as AuthenticatedAes);
        }

        // private static data members

        [SuppressMessage("Microsoft.Security", "CA2105:ArrayFieldsShouldNotBeReadOnly", Justification = "It is never expected to be modified")]
        private static KeySizes[] s_legalBlockSizes = {
          new KeySizes(128, 128, 0)
        };
        [SuppressMessage("Microsoft.Security", "CA2105:ArrayFieldsShouldNotBeReadOnly", Justification = "It is never expected to be modified")]
        private static KeySizes[] s_legalKeySizes = {
          new KeySizes(128, 256, 64)
        };
    }
}
