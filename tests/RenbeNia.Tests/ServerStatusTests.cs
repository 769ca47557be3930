/*
 * A local UDP socket answers a SA-MP style info query, and the tests check what SampQueryClient
 * parses from the reply. They also check that a server that stays silent yields null.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenbeNia.Helpers;
using Xunit;

namespace RenbeNia.Tests;

public class ServerStatusTests
{
    /// <summary>
    /// Code page 1251 is not available in .NET without this provider, and the fake server encodes
    /// the host name with it.
    /// </summary>
    static ServerStatusTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Fact]
    public async Task Info_query_gives_host_name_players_and_password_flag()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        var answer = Task.Run(async () =>
        {
            var request = await server.ReceiveAsync();
            var name = Encoding.GetEncoding(1251).GetBytes("Сервер BrataVia");
            // The reply echoes the request's 11-byte header, then the password flag 1. Next come
            // the players as bytes 42,1, read little-endian as 42 + 256 = 298. The max players are
            // 0xE8,0x03 = 232 + 768 = 1000, followed by a four-byte name length and the name.
            var reply = new List<byte>(request.Buffer[..11]) { 1, 42, 1, 0xE8, 0x03 };
            reply.AddRange(BitConverter.GetBytes(name.Length));
            reply.AddRange(name);
            await server.SendAsync(reply.ToArray(), request.RemoteEndPoint);
            return request.Buffer;
        });

        var result = SampQueryClient.Query("127.0.0.1", port, 2000);

        var sent = await answer;
        Assert.Equal("SAMP"u8.ToArray(), sent[..4]);
        Assert.Equal((byte)'i', sent[10]);
        Assert.NotNull(result);
        Assert.Equal("Сервер BrataVia", result.HostName);
        Assert.Equal(298, result.Players);
        Assert.Equal(1000, result.MaxPlayers);
        Assert.True(result.HasPassword);
    }

    [Fact]
    public void No_answer_gives_null()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;

        // Nothing ever answers on the bound port, so the query is expected to give up within the
        // timeout and return null rather than throw.
        Assert.Null(SampQueryClient.Query("127.0.0.1", port, 300));
    }
}
