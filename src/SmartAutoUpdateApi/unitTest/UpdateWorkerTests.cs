/*
 * Runs UpdateWorker as a hosted service with an in-memory ScheduleSettings list and a real
 * UpdaterOrchestrator whose mocked API client signals when a version is requested. One test
 * schedules a slot today two seconds ahead and expects the orchestrator to run and the worker to
 * finish after stopping. The other pairs a Portuguese day name with a slot one second ahead and
 * expects no run at all.
 */
using IisAutoUpdaterApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Moq;
using SmartAutoUpdateApi.configuracao;
using SmartAutoUpdateApi.interfaces;
using Xunit;

namespace SmartAutoUpdateApi.unitTest
{
    public class UpdateWorkerTests
    {
        private readonly Mock<IUpdateApiClient> _apiClient = new();
        /// <summary>
        /// Completed from the mock callback on the first GetCurrentVersionAsync call, letting a
        /// test await the orchestrator run instead of polling.
        /// </summary>
        private readonly TaskCompletionSource _versionAsked = new();

        private UpdateWorker CreateWorker(params (string Day, string Time)[] schedule)
        {
            var settings = new Dictionary<string, string?>();
            for (int i = 0; i < schedule.Length; i++)
            {
                // Indexed keys such as ScheduleSettings:0:DayOfWeek form an array section with one
                // entry per schedule pair.
                settings[$"ScheduleSettings:{i}:DayOfWeek"] = schedule[i].Day;
                settings[$"ScheduleSettings:{i}:Time"] = schedule[i].Time;
            }
            _apiClient.Setup(a => a.GetCurrentVersionAsync(It.IsAny<string>())).Callback(() => _versionAsked.TrySetResult()).ReturnsAsync((Version?)null);
            var options = Options.Create(new AppConfigurationOptions { Applications = { new AppConfigModel { Name = "Agendado" } } });
            var orchestrator = new UpdaterOrchestrator(NullLogger<UpdaterOrchestrator>.Instance, options, _apiClient.Object,
                Mock.Of<IFileOperationService>(), Mock.Of<IEmailService>());
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            return new UpdateWorker(NullLogger<UpdateWorker>.Instance, configuration, orchestrator);
        }

        private static (string, string) SecondsAhead(int seconds)
        {
            var at = DateTime.Now.AddSeconds(seconds);
            // Gives the day as the English enum name and the time as 24-hour HH:mm:ss; for example
            // 14:05:58 on a Friday yields ("Friday", "14:05:58").
            return (at.DayOfWeek.ToString(), at.ToString("HH:mm:ss"));
        }

        [Fact]
        public async Task ExecuteAsync_HorarioDeHoje_RodaOrquestradorEParaNoCancelamento()
        {
            var worker = CreateWorker(SecondsAhead(2));

            await worker.StartAsync(CancellationToken.None);
            // Waits up to ten seconds for the scheduled run; WaitAsync throws TimeoutException if
            // it never comes.
            await _versionAsked.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await worker.StopAsync(CancellationToken.None);

            // The worker must have finished its loop once stopped, not be left waiting for the
            // next slot.
            Assert.True(worker.ExecuteTask!.IsCompleted);
        }

        [Fact]
        public async Task ExecuteAsync_DiaQueNaoEhDiaEmIngles_NaoRodaOrquestrador()
        {
            // The second entry alone would fire within a second, so the Never check requires that
            // the unreadable day name keeps even that valid slot from running.
            var worker = CreateWorker(("Segunda", "03:00"), SecondsAhead(1));

            await worker.StartAsync(CancellationToken.None);
            await Task.Delay(2500);
            await worker.StopAsync(CancellationToken.None);

            _apiClient.Verify(a => a.GetCurrentVersionAsync(It.IsAny<string>()), Times.Never);
        }
    }
}
