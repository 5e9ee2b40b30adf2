/*
 * Holds the values of one result as plain settable properties with no logic of its own, so callers
 * may fill or read them in any order. Every property except ResponseCode is a string, so amounts,
 * dates and codes are kept as text with no parsing or range check here.
 */
using Newtonsoft.Json;

namespace solvonix
{

    public class CreditcardResult
    {
        /// <summary>
        /// String properties start as null until set, so readers should expect null rather than
        /// empty text.
        /// </summary>
        public string CardType
        {
            get;
            set;
        }
        public string Last4Digit
        {
            get;
            set;
        }
        public string ExpDate
        {
            get;
            set;
        }
        public string NanmeOnCard
        {
            get;
            set;
        }

        public string AuthCode
        {
            get;
            set;
        }
        public string RefNo
        {
            get;
            set;
        }
        public string TransactionDate
        {
            get;
            set;
        }
        /// <summary>
        /// Stored as text, so any caller doing arithmetic must parse it and handle values that fail
        /// to parse.
        /// </summary>
        public string Amount
        {
            get;
            set;
        }
        public string Message
        {
            get;
            set;
        }
        public string PLEntry
        {
            get;
            set;
        }
        public string EDCType
        {
            get;
            set;
        }

        public string TC
        {
            get;
            set;
        }
        public string TVR
        {
            get;
            set;
        }
        public string AID
        {
            get;
            set;
        }

        public string TSI
        {
            get;
            set;
        }
        public string ATC
        {
            get;
            set;
        }
        public string ResultCode
        {
            get;
            set;
        }
        public string ResultText
        {
            get;
            set;
        }
        /// <summary>
        /// As the only numeric field it defaults to 0 when never set, so a stored 0 cannot be told
        /// apart from an unset value.
        /// </summary>
        public int ResponseCode
        {
            get;
            set;
        }
        /// <summary>
        /// This name starts lower-case, unlike the other properties, and any caller using it
        /// depends on that exact spelling.
        /// </summary>
        public string partialPaymentAmount {
            get;
            set; }
    }
}
