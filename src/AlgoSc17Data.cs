/*
 * Holds the chip ID and firmware flag that the operations share for one run. Init links it to the
 * driver, and Reset sets both values back to 0 and false.
 */
using AlgoBase;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSoySc17
{
    public class AlgoSc17Data
    {
        public BaseAlgo Ref = null;

        public AlgoSc17Data()
        {
            IsInitialized = false;
            Ref = null;
        }

        public bool IsInitialized { get; set; }

        public uint DevId { get; set; }
        public bool HasFw { get; set; }

        public void Init(BaseAlgo classRef)
        {
            Ref = classRef;
            Reset();
            IsInitialized = true;
        }

        public void Reset()
        {
            DevId = 0;
            HasFw = false;
        }
    }
}
