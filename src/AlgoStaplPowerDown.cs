using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;

namespace AlgoStapl
{
    /// <summary>
    ///     Power Down operation class
    /// </summary>
    [Serializable]
    public class AlgoStaplPowerDown : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        readonly VhdlMB3_V03Api _api;
        bool _enabled;

        /// <summary>
        ///     Constructor
        /// </summary>
        public AlgoStaplPowerDown(VhdlMB3_V03Api api)
        {
            _api = api;
            _enabled = true;
        }

        #region IRun Members

        /// <summary>
        /// Run it
        /// </summary>
        public void Run()
        {
           _api.SetPin("EX18", false);  // need to sequence in reference to Vcc
            _api.SetPin("EX5", false);  // Squelch volatage levels
            _api.SetPin("EX9", false);  // Slewrate
            _api.SetPin("EX17", false);  // EGO bit
            // Vcc is removed before Vio, the reverse of power-up.
            _api.VccPowerDown();
            _api.VioPowerDown();
            _api.SetPin("EX10", false);
            _api.SetPin("EX12", false);
            // EX6 is driven low only after Vio is off.
            _api.SetPin("EX6", false);  // Read FPGA Done - which is Vio related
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
            get { return "Power Down"; }
        }

        /// <summary>
        /// ModifiesDevice
        /// </summary>
        public bool ModifiesDevice
        {
            // Reports false although it removes power from the socket.
            get { return false; }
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
