/*
 * Connects a Discord bot to the gateway, waits until the client reports ready, then asks for a
 * guild ID on the console. It prints that guild's ID, its age in days, its creation time in UTC
 * and an invite link. Main runs every step in order and shares the static client and ready flag
 * with the Ready handler and ExitSafely. Each way out of Main goes through ExitSafely.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Discord;
using Discord.Net.Rest;
using Discord.WebSocket;

namespace DiscordGuildInfoTool
{
    class Program
    {
        private static DiscordSocketClient _client;
        private static bool _isReady = false;

        static async Task Main(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.Title = "Discord Server Info Tool";

            // These settings point the client at other servers, such as the stand-in in stubs/;
            // unset, Discord.Net's own defaults stay.
            string apiUrl = Environment.GetEnvironmentVariable("DISCORD_API_URL");

            _client = new DiscordSocketClient(new DiscordSocketConfig
            {
                GatewayIntents =
                    GatewayIntents.Guilds |
                    GatewayIntents.GuildMembers |
                    GatewayIntents.GuildInvites,
                GatewayHost = Environment.GetEnvironmentVariable("DISCORD_GATEWAY_URL"),
                RestClientProvider = url => DefaultRestClientProvider.Instance(apiUrl ?? url)
            });

            _client.Log += LogAsync;
            // GetGuild below reads the client's local cache, so Main must not go on until this
            // handler has set the flag.
            _client.Ready += () =>
            {
                _isReady = true;
                Console.WriteLine("Bot is in server.\n");
                return Task.CompletedTask;
            };

            string botToken = "YOUR_BOT_TOKEN";

            await _client.LoginAsync(TokenType.Bot, botToken);
            await _client.StartAsync();

            // Polls every 500 ms with no timeout, so a connection that never becomes ready keeps
            // the program waiting here.
            while (!_isReady)
                await Task.Delay(500);

            Console.Write("Enter the Guild ID: ");
            string guildIdStr = Console.ReadLine();

            if (!ulong.TryParse(guildIdStr, out ulong guildId))
            {
                Console.WriteLine("Invalid Guild ID format.");
                await ExitSafely();
                return;
            }

            var guild = _client.GetGuild(guildId);
            // Null means the guild is not in the bot's cache, for example when the bot is not a
            // member.
            if (guild == null)
            {
                Console.WriteLine("Bot is not in that server.");
                await ExitSafely();
                return;
            }

            try
            {
                await guild.DownloadUsersAsync();
            }
            catch
            {
                Console.WriteLine("Warning: Could not load all users.");
            }

            var createdAt = guild.CreatedAt.UtcDateTime;
            // Days truncates, so a guild created 10 days and 23 hours ago shows 10.
            var ageDays = (DateTime.UtcNow - createdAt).Days;

            string inviteUrl = "Could not create invite.";

            try
            {
                var botUser = guild.GetUser(_client.CurrentUser.Id);
                // Uses the first text channel where the bot may create invites; if botUser is
                // null, no channel matches and the default text stays.
                var inviteChannel = guild.TextChannels.FirstOrDefault(channel => botUser != null && botUser.GetPermissions(channel).CreateInstantInvite);
                if (inviteChannel != null)
                {
                    // The invite allows one use and expires after 300 seconds.
                    var invite = await inviteChannel.CreateInviteAsync(maxUses: 1, maxAge: 300);
                    inviteUrl = invite.Url;
                }
            }
            catch (Exception e)
            {
                inviteUrl = "Invite error: " + e.Message;
            }

            Console.WriteLine("\n==============================");
            Console.WriteLine($"Guild ID: {guild.Id}");
            Console.WriteLine($"Server Age: {ageDays} days");
            Console.WriteLine($"Discord Invite: {inviteUrl}");
            Console.WriteLine($"When Server was created: {createdAt:yyyy-MM-dd HH:mm:ss} UTC");
            Console.WriteLine("==============================");

            await ExitSafely();
        }

        /// <summary>
        /// Waits for Enter, logs out, stops the client and ends the process with code 0, so the
        /// return after each call is never reached.
        /// </summary>
        private static async Task ExitSafely()
        {
            Console.WriteLine("\nPress Enter to exit...");
            Console.ReadLine();
            await _client.LogoutAsync();
            await _client.StopAsync();
            Environment.Exit(0);
        }

        /// <summary>
        /// Log messages are discarded.
        /// </summary>
        private static Task LogAsync(LogMessage msg) => Task.CompletedTask;
    }
}
