/*
 * A command-line front end that drives a PcPosFactory and prints each outcome as JSON on standard
 * output. Init wires the factory's CardSwiped and PosResultReceived events, reads the LAN value,
 * command, sync mode and amount from the arguments, and starts either a connection test or a
 * purchase. Results arrive through the event handlers, which pick the JSON shape from the
 * factory's current transaction type. For final results the handlers call _posClose, which
 * disposes the shared factory and ends the process with the current exit code.
 */
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using System;
using System.Text.Json;
using System.Threading.Tasks;

internal class TelbebexPcPos
{
    public TelbebexPcPos()
    {
    }

    /// <summary>
    /// The factory is static, so it is shared by every instance; _posClose sets it back to null, so
    /// a later Init creates a fresh one.
    /// </summary>
    private static PcPosFactory _pcPosFactory;
    TransactionType _tracsactionType;

    /// <summary>
    /// Argument layout: args[1] goes to SetLan, args[2] is the command, args[3] equal to "async" in
    /// any case selects async mode, and args[4] is the amount. For example, a fourth argument
    /// "sync" and a fifth "1000" start a synchronous purchase of "1000".
    /// </summary>
    public async Task Init(string[] args)
    {
        if (_pcPosFactory == null)
        {
            _pcPosFactory = new PcPosFactory();
        }

        // Handlers are attached before the argument check, so they are in place before
        // Initialization or any command can raise an event.
        _pcPosFactory.CardSwiped += _pcPosFactory_CardSwiped;
        _pcPosFactory.PosResultReceived += _pcPosFactory_PosResultReceived;

        // With fewer than three arguments, Init returns before the try block, so neither
        // Initialization nor _posClose runs and the exit code is left unchanged.
        if (args.Length < 3)
        {
            return;
        }

        string lan = args[1];
        string command = args[2].ToLower();
        AsyncType async = (args.Length > 3 && args[3].ToLower() == "async") ? AsyncType.ASync : AsyncType.Sync;
        string amount = args.Length > 4 ? args[4] : null;

        try
        {
            _pcPosFactory.SetLan(lan);
            _pcPosFactory.Initialization(ResponseLanguage.Persian, 120, async);

            switch (command)
            {
                case "test":
                    _pcPosFactory.ConnectionTest();
                    break;
                case "purchase":
                    // A purchase needs args[4]. Returning here still runs the finally block, and
                    // because ExitCode is set first, _posClose exits the process with code 1.
                    if (args.Length < 5)
                    {
                        Console.WriteLine("Amount is required for purchase.");
                        Environment.ExitCode = 1;
                        return;
                    }

                    _pcPosFactory.PcStarterPurchase(amount);
                    break;
                default:
                    Console.WriteLine("Invalid command. Use 'test' or 'purchase'.");
                    break;
            }

            if (async == AsyncType.ASync)
            {
                // In async mode, results come through the events, so the console waits for a line.
                // A final-result handler can end the process through _posClose while this read is
                // still waiting.
                Console.ReadLine();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred: " + ex.Message);
            Environment.ExitCode = 1;
        }
        finally
        {
            // This runs on every path through the try, including errors, so the factory is
            // disposed and the process exits with ExitCode even when no handler closed it.
            _posClose();
        }
    }

    private void _posClose()
    {
        // Environment.Exit does not return, so code after any call to this method never runs.
        if (_pcPosFactory != null)
        {
            _pcPosFactory.Dispose();
            _pcPosFactory = null;
            Environment.Exit(Environment.ExitCode);
        }
    }

    private void _pcPosFactory_CardSwiped(PosResult posResult)
    {
        // Card data is printed only for purchase and smart printer transactions. This handler
        // never closes the process; only PosResultReceived does that.
        _tracsactionType = _pcPosFactory.GetTransactionType();

        if (_tracsactionType == TransactionType.Purchase || _tracsactionType == TransactionType.SmartPrinter)
        {
            PurchaseCardSwiped(posResult);
        }
    }

    private static void PurchaseCardSwiped(PosResult posResult)
    {
        if (posResult == null)
        {
            Console.WriteLine("{\"error\":\"Null PosResult\"}");
            return;
        }

        // Serialised with default options, so the JSON property names are exactly these member
        // names; renaming a member changes the output that consumers read.
        var result = new
        {
            CardNumberPlain = posResult.CardNumberPlain,
            CardNumberMask = posResult.CardNumberMask,
            CardNumberHash_Sha1 = posResult.CardNumberHash_Sha1,
            CardNumberHash_Sha2 = posResult.CardNumberHash_Sha2,
            ENC_NationalCode = posResult.ENC_NationalCode,
            TerminalId = posResult.TerminalId,
            ResponseCode = posResult.ResponseCode,
            ResponseDescription = posResult.ResponseDescription,
            TraceNumber = posResult.TraceNumber,
            RRN = posResult.RRN,
            PurchaseTypesDictionary = posResult.PurchaseTypesDictionary
        };

        string json = JsonSerializer.Serialize(result);

        Console.WriteLine(json);

    }

    private void _pcPosFactory_PosResultReceived(PosResult posResult)
    {
        // Transaction types not listed in either branch print nothing and leave the process
        // running.
        _tracsactionType = _pcPosFactory.GetTransactionType();

        if (_tracsactionType == TransactionType.Purchase || _tracsactionType == TransactionType.Refund || _tracsactionType == TransactionType.SmartPrinter
            || _tracsactionType == TransactionType.StarterCharge || _tracsactionType == TransactionType.StarterChargeBalance || _tracsactionType == TransactionType.GetCardCredit
            || _tracsactionType == TransactionType.ChargeSlotFilling || _tracsactionType == TransactionType.ElectricBillCheck)
        {
            PurchaseResultReceived(posResult);
            _posClose();
        }
        else if (_tracsactionType == TransactionType.GetEchoTest || _tracsactionType == TransactionType.GetCardCredit_RokhdadShahr)
        {
            GetEchoTestResultReceived(posResult);
            _posClose();
        }
    }

    private static void PurchaseResultReceived(PosResult posResult)
    {
        if (posResult == null)
        {
            Console.WriteLine("{\"error\":\"Null PosResult\"}");
            return;
        }


        // Success is true only for response code "00", and a null ResponseCode gives false. Member
        // names, including OrginalAmount, become the JSON keys as written.
        var result = new
        {
            Success = posResult.ResponseCode == "00",
            ResponseCode = posResult.ResponseCode,
            ResponseDescription = posResult.ResponseDescription,
            CardNumberMask = posResult.CardNumberMask,
            CardNumberHash_Sha1 = posResult.CardNumberHash_Sha1,
            TraceNumber = posResult.TraceNumber,
            TxnDate = posResult.TxnDate,
            RRN = posResult.RRN,
            TerminalId = posResult.TerminalId,
            SerialId = posResult.SerialId,
            ReqAmount = posResult.ReqAmount,
            AffectiveAmount = posResult.AffectiveAmount,
            OrginalAmount = posResult.OrginalAmount,
            SubsidiseAmount = posResult.SubsidiseAmount,
            POS_Version = posResult.POS_Version
        };

        string json = JsonSerializer.Serialize(result);

        Console.WriteLine(json);

    }

    private static void GetEchoTestResultReceived(PosResult posResult)
    {
        if (posResult == null)
        {
            Console.WriteLine("{\"error\":\"Null PosResult\"}");
            return;
        }

        // The echo-style result carries only the outcome and terminal id, because no card or
        // amount data is printed for these transaction types.
        var result = new
        {
            Success = posResult.ResponseCode == "00",
            ResponseCode = posResult.ResponseCode,
            ResponseDescription = posResult.ResponseDescription,
            TerminalId = posResult.TerminalId
        };

        string json = JsonSerializer.Serialize(result);

        Console.WriteLine(json);

    }
}
