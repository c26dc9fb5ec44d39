using MessageEngine;
using SSP1126.PcPos.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SSP1126.PcPos.BaseClasses
{
    /// <summary>
    /// Joins the parts: builds each request with PcPos, sends it to the Pos through PosClient,
    /// and turns each answer into a PosResult raised by its event.
    /// Messages go both ways as a 2-byte big-endian length, then the packed message.
    /// </summary>
    internal class PcPosFactory
    {
        public event Action<PosResult> CardSwiped;
        public event Action<PosResult> PosResultReceived;

        // Inside these namespaces PcPos names a namespace, hence global::.
        private readonly global::PcPos.MyPos _pos = new global::PcPos.MyPos { Pack = new HypercomPackager() };
        private readonly List<byte> _received = new List<byte>();
        private PosClient _posClient;
        private string _host;
        private int _port;
        private ResponseLanguage _language;
        private int _timeoutSeconds;
        private AsyncType _asyncType;
        private TransactionType _transactionType;

        /// <summary>
        /// Sets the Pos address, "host" or "host:port".
        /// </summary>
        public void SetLan(string lan)
        {
            var parts = lan.Split(':');
            _host = parts[0];
            _port = parts.Length > 1 ? int.Parse(parts[1]) : global::Common.SSPPort;
        }

        public void Initialization(ResponseLanguage language, int timeoutSeconds, AsyncType asyncType)
        {
            _language = language;
            _timeoutSeconds = timeoutSeconds;
            _asyncType = asyncType;
        }

        public PosResult ConnectionTest()
        {
            return Send(_pos.MakeTestMessage(), TransactionType.GetEchoTest);
        }

        public PosResult PcStarterPurchase(string amount)
        {
            return Send(_pos.CreatePcStarterPurchase(amount, null, null, null), TransactionType.Purchase);
        }

        public TransactionType GetTransactionType()
        {
            return _transactionType;
        }

        public void Dispose()
        {
            _posClient?.Close();
        }

        /// <summary>
        /// Sync: waits for the result and returns it. ASync: returns null at once; the result
        /// comes by PosResultReceived.
        /// </summary>
        private PosResult Send(PcPosMsg request, TransactionType transactionType)
        {
            _transactionType = transactionType;
            if (_posClient == null)
            {
                _posClient = new PosClient(_host, _port);
                _posClient.Received += OnReceived;
                _posClient.ConnectAsync().GetAwaiter().GetResult();
            }
            _posClient.Send(Frame(request.pack()));

            if (_asyncType == AsyncType.ASync)
            {
                Task.Run(WaitForResult);
                return null;
            }
            return WaitForResult();
        }

        /// <summary>
        /// The packed message after its length, 2 bytes big-endian.
        /// </summary>
        internal static byte[] Frame(byte[] packed)
        {
            return new[] { (byte)(packed.Length >> 8), (byte)packed.Length }.Concat(packed).ToArray();
        }

        /// <summary>
        /// Waits until the result has come; with none within the timeout, the timeout result is
        /// raised and returned like any other.
        /// </summary>
        private PosResult WaitForResult()
        {
            lock (_pos)
            {
                if (!_pos.DataReceived)
                {
                    Monitor.Wait(_pos, TimeSpan.FromSeconds(_timeoutSeconds));
                }
            }
            if (!_pos.DataReceived)
            {
                var timeout = new PcPosMsg(global::Common.SSPMti);
                timeout.set(new ISOField(3, global::Common.SSPTimeout));
                Complete(_pos.Pack.ConvertValidatedPosResult(timeout, _language));
            }
            return _pos.SSPPosResult;
        }

        /// <summary>
        /// Collects what PosClient reads and handles each whole frame once, however the reads
        /// split them.
        /// </summary>
        private void OnReceived(byte[] buffer, int count)
        {
            _received.AddRange(buffer.Take(count));
            while (_received.Count >= 2)
            {
                var length = _received[0] << 8 | _received[1];
                if (_received.Count < 2 + length)
                {
                    break;
                }
                var answer = new PcPosMsg(global::Common.SSPMti);
                answer.setPackager(_pos.Pack);
                answer.unpack(_received.GetRange(2, length).ToArray());
                _received.RemoveRange(0, 2 + length);

                var result = _pos.Pack.ConvertValidatedPosResult(answer, _language);
                // The card-swiped notice comes first; the result is still to come.
                if (answer.hasField(3) && answer.getString(3).EndsWith("0003"))
                {
                    CardSwiped?.Invoke(result);
                }
                else
                {
                    Complete(result);
                }
            }
        }

        /// <summary>
        /// The event is raised before the waiting call is released, as the handler may end the
        /// program.
        /// </summary>
        private void Complete(PosResult result)
        {
            _pos.SSPPosResult = result;
            PosResultReceived?.Invoke(result);
            lock (_pos)
            {
                _pos.DataReceived = true;
                Monitor.PulseAll(_pos);
            }
        }
    }
}
