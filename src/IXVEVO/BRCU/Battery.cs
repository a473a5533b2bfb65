/*
 * Holds one battery slot's CT number, serial number, replacement-order link, optional program end
 * date and recall state, with plain get/set properties and no validation.
 */
using System;
using System.Resources;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;

namespace IXVEVO.BRCU
{
	/// <summary>
	/// Battery class includes the Battery Information
	/// </summary>
	public class Battery
	{
		private string _ctNumber;
		private string _serialNumber;
        private string _orderReplacementURL;
		private DateTime? _programEndDate;
		/// <summary>
		/// Starts as Unknown until a status lookup or the detector assigns a state.
		/// </summary>
		private RecallStateEnum _recallState = RecallStateEnum.Unknown;
        		
		/// <summary>
		/// The arguments become the initial CT and serial numbers. SystemInfo passes placeholder
		/// texts here, and callers compare CTNumber with that placeholder to tell an empty slot
		/// from a real battery.
		/// </summary>
		public Battery(string NoBatteryDetected, string NotDetected)
		{
			_ctNumber = NoBatteryDetected;

			_serialNumber = NotDetected;
			_orderReplacementURL = "";
		}

		public string CTNumber
		{
			set
			{
				_ctNumber = value;
			}

			get
			{
				return _ctNumber;
			}
		}

		public string SerialNumber
		{
			set
			{
				_serialNumber = value;
			}

			get
			{
				return _serialNumber;
			}
		}
        
        public string OrderReplacementURL
        {
            set
            {
                _orderReplacementURL = value;
            }

            get
            {
                return _orderReplacementURL;
            }
        }

		public DateTime? ProgramEndDate
		{
			set
			{
				_programEndDate = value;
			}

			get
			{
				return _programEndDate;
			}
		}

		public RecallStateEnum RecallState
		{
			set
			{
				_recallState = value;
			}

			get
			{
				return _recallState;
			}
		}
	}
}
