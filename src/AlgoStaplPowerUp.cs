using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace AlgoStapl
{
    /// <summary>
    ///     Power Up operation class
    /// </summary>
    [Serializable]
    public class AlgoStaplPowerUp : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }
        readonly VhdlMB3_V03Api _api;
        readonly AlgoStaplParameters _parameters;
        bool _enabled = true;
    /// <summary>
        ///     Constructor
        /// </summary>
        public AlgoStaplPowerUp(VhdlMB3_V03Api api, AlgoStaplParameters parameter)
        {
            VccVoltage = 1.2F;
            VioVoltage = 3.3F;

            _api = api;
            _parameters = parameter;

            switch (_parameters.CoreVoltageLevels) {
                case VoltageLevels.Volt12:
                    VccVoltage = 1.2F;
                    break;
                case VoltageLevels.Volt15:
                    VccVoltage = 1.5F;
                    break;
                case VoltageLevels.Volt18:
                    VccVoltage = 1.8F;
                    break;
                case VoltageLevels.Volt25:
                    VccVoltage = 2.5F;
                    break;
                case VoltageLevels.Volt33:
                    VccVoltage = 3.3F;
                    break;
            }


            switch (_parameters.IoVoltageLevels) {

                case VoltageLevels.Volt12:
                    VioVoltage = 1.2F;
                    break;
                case VoltageLevels.Volt15:
                    VioVoltage = 1.5F;
                    break;
                case VoltageLevels.Volt18:
                    VioVoltage = 1.8F;
                    break;
                case VoltageLevels.Volt25:
                    VioVoltage = 2.5F;
                    break;
                case VoltageLevels.Volt33:
                    VioVoltage = 3.3F;
                    break;
            }

        }

        #region IRun Members
        /// <summary>
        /// Run it
        /// </summary>
        public void Run()
        {
            Logger.Info(" *** STAPL - PowerUp, Vcc:{0}, Vio:{1} ", VccVoltage, VioVoltage);

            // These must be low before Vcc is applied
            _api.SetPin("EX10", true);
            _api.SetPin("EX12", true);
            _api.SetPin("EX18", false);


            _api.SetPin("EX5", false);  // Squelch volatage levels  - ? depends on Vio, make sure it's in reset : NewDRIVERS-127
            _api.SetPin("EX9", false);  // Slewrate

            _api.SetPin("EX17", false);  // EGO bit
                        
            _api.MBControl(MBControlE.Select, true);  // select SPI mode on FPGA
            _api.VioPowerUp(VioVoltage);
            _api.VccPowerUp(VccVoltage);
            _api.ReadPin("EX6"); // no return val needed for tracking
            // EX18 goes high only after both supplies are on; the 3 ms delay gives the device time
            // to settle before JTAG access.
            _api.SetPin("EX18", true);
            Thread.Sleep(3);

            Logger.Info(" *** STAPL - PowerUp  --- Done");
        }
        #endregion

        #region IOperation Members
        /// <summary>
        /// Validate it
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }
        /// <summary>
        /// Is it optional ?
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }
        /// <summary>
        /// Is it enabled  ?
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Name
        /// </summary>
        public String Name
        {
            get { return "Power Up"; }
        }

        /// <summary>
        /// ModifiesDevice
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }
        /// <summary>
        /// RunSerial
        /// </summary>
        public bool RunSerial
        {
            get { return false; }
        }
        /// <summary>
        /// Test
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// PutData
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Put
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
