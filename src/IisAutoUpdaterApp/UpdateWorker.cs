using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SmartAutoUpdateApi.model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IisAutoUpdaterApp
{
    /// <summary>
    /// Hosted loop: wait for the nearest scheduled slot, run every update, then repeat.
    /// </summary>
    public class UpdateWorker : BackgroundService
    {
        private readonly ILogger<UpdateWorker> _logger;
        private readonly IConfiguration _configuration;
        private readonly UpdaterOrchestrator _updaterOrchestrator;

        public UpdateWorker(ILogger<UpdateWorker> logger, IConfiguration configuration, UpdaterOrchestrator updaterOrchestrator)
        {
            _logger = logger;
            _configuration = configuration;
            _updaterOrchestrator = updaterOrchestrator;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Serviço de Atualização Recorrente do IIS Inicializado.");

            while (!stoppingToken.IsCancellationRequested)
            {
                // The schedule is re-read on every cycle, so edited ScheduleSettings apply from
                // the next cycle, not during a wait already in progress.
                var schedules = _configuration.GetSection("ScheduleSettings").Get<List<ScheduleEntry>>() ?? new List<ScheduleEntry>();

                if (schedules == null || !schedules.Any())
                {
                    _logger.LogError("Nenhum agendamento encontrado no appsettings.json. Nova tentativa em 1 hora.");
                    // Cancellation during this delay throws outside the try and ends ExecuteAsync.
                    await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
                    continue;
                }

                try
                {
                    // Calcula a data e hora exata do próximo agendamento
                    var nextRun = GetClosestNextRun(schedules);
                    var delay = nextRun - DateTime.Now;

                    _logger.LogInformation("Próxima execução agendada para: {NextRun} (Daqui a {Delay})", nextRun, delay);

                    // Pausa a thread (sem consumir CPU) até chegar a hora de rodar
                    await Task.Delay(delay, stoppingToken);

                    // RunUpdatesAsync takes no token, so a stop request that arrives mid-deploy
                    // waits for all applications to finish.
                    if (!stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("Horário agendado atingido. Iniciando deploys...");

                        // Chama o orquestrador
                        await _updaterOrchestrator.RunUpdatesAsync();
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Parada normal do serviço durante a espera: não é erro
                    break;
                }
                catch (Exception ex)
                {
                    // Reached when GetClosestNextRun rejects an entry or an exception escapes
                    // RunUpdatesAsync; both cases retry after an hour.
                    _logger.LogError(ex, "Erro crítico ao calcular o agendamento. Verifique se os dias e horários no JSON estão escritos corretamente em inglês. Tentando novamente em 1 hora.");
                    await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
                }

                // Loop infinito: Depois de executar o deploy, o while(!stoppingToken.IsCancellationRequested) 
                // garante que o worker vai voltar ao topo do círculo e calcular a próxima data e horário agendado no JSON.
            }
        }

        /// <summary>
        /// Varre a lista de agendamentos (DayOfWeek e Time) e retorna a data/hora mais próxima.
        /// </summary>
        private static DateTime GetClosestNextRun(List<ScheduleEntry> schedules)
        {
            // Read once so every entry is compared against the same instant.
            var now = DateTime.Now;
            var nextRuns = new List<DateTime>();

            foreach (var schedule in schedules)
            {
                // Day names parse case-insensitively ("monday" works, and numeric strings such as
                // "1" are also accepted). Time parses as a TimeSpan such as "14:30". One bad entry
                // throws and rejects the whole schedule.
                if (Enum.TryParse<DayOfWeek>(schedule.DayOfWeek, true, out var parsedDay) &&
                    TimeSpan.TryParse(schedule.Time, out var parsedTime))
                {
                    // Today's date at the target time; daysToAdd then moves it to the target
                    // weekday. Example: on Wednesday (3) with target Monday (1), (1 - 3 + 7) % 7 =
                    // 5 days ahead.
                    var candidateDate = now.Date.Add(parsedTime);

                    // Calcula a diferença de dias entre hoje e o dia alvo
                    int daysToAdd = ((int)parsedDay - (int)now.DayOfWeek + 7) % 7;

                    // Edge Case: Se o dia alvo for hoje mas o horário JÁ PASSOU...
                    // Quando o agendamento de hoje acontece, nextRun recebe uma data para o próximo ciclo de rodadas. 
                    // O Task.Delay espera o tempo exato. Assim que termina, ele chama o UpdaterOrchestrator.RunUpdatesAsync().
                    if (daysToAdd == 0 && now.TimeOfDay >= parsedTime)
                    {
                        // A slot equal to the current time also moves a week, so a run that has
                        // just started is never scheduled again for the same instant.
                        daysToAdd = 7; // Agenda apenas para a próxima semana
                    }

                    // Time values of a day or more are accepted. For example, "1.02:00" lands at
                    // 02:00 on the day after the chosen weekday.
                    nextRuns.Add(candidateDate.AddDays(daysToAdd));
                }
                else
                {
                    // Estoura uma exceção caso o usuário digite errado no JSON (ex: "Segunda" em vez de "Monday")
                    throw new InvalidOperationException($"Formato inválido no JSON para DayOfWeek: '{schedule.DayOfWeek}' ou Time: '{schedule.Time}'");
                }
            }

            // Devolve a data mais próxima entre todas as encontradas
            return nextRuns.Min();
        }

    }    

}
