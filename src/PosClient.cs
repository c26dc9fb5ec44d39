using System;
using System.Net.Sockets;
using System.Threading.Tasks;

class PosClient
{
  readonly string _host;
  readonly int _port;
  TcpClient _client;
  NetworkStream _stream;
  // Each chunk read is handed on, with the count of its bytes in the buffer.
  public event Action<byte[], int> Received;
  public PosClient(string host, int port) { _host = host; _port = port; }

  public async Task ConnectAsync()
  {
    try
    {
      // A failure to connect is thrown on to the caller.
      _client = new TcpClient();
      await _client.ConnectAsync(_host, _port);
      _stream = _client.GetStream();
      // start a background reader loop
      Task.Run(async () =>
      {
        var buf = new byte[1024];
        while (_client.Connected)
        {
          var read = await _stream.ReadAsync(buf, 0, buf.Length);
          // Zero bytes read means the remote side closed the connection.
          if (read == 0) break;
          for (var i = 0; i < read; i++)
          {
              Console.Error.Write($"{buf[i]}, ");
          }
          Received?.Invoke(buf, read);
        }
      });
    }
    catch(Exception)
    {
      throw;
    }
  }

  public void Send(byte[] message)
  {
    // Messages sent before a connection exists are dropped without an error.
    if (_client?.Connected ?? false)
    {
      foreach (var b in message)
      {
        Console.Error.Write($"{b}, ");
      }
      _stream.Write(message, 0, message.Length);
    }
  }
  public void Close() { _stream?.Close(); _client?.Close(); }
}
