using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using SmartAutoUpdateApi.communication;
using SmartAutoUpdateApi.configuracao;
using SmartAutoUpdateApi.interfaces;
using SmartAutoUpdateApi.service;
using SmartAutoUpdateApi.util;
using System.Net.Mail;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Polly;
using SmartAutoUpdateApi.model;

namespace IisAutoUpdaterApp
{
    internal static class Program
    {
        /// <summary>
        /// O ponto de entrada monta o servidor Web/Worker
        /// e injeta todas as dependências antes de iniciar.
        /// </summary>
        static void Main(string[] args)
        {
            
            // Runs before the host is built so that CreateBuilder already loads the encrypted
            // SmtpPass and IsPasswordEncrypted=true written back to appsettings.json.
            SecurityBootstrapper.EnsurePasswordsAreEncrypted();
            
            var builder = WebApplication.CreateBuilder(args);

            // Configura para rodar como Serviço do Windows (.NET 6+/9+/10+)
            builder.Host.UseWindowsService();

            // Adiciona Health Checks embutidos no pacote .NET
            builder.Services.AddHealthChecks();

            // Injeção dos serviços
            builder.Services.Configure<AppConfigurationOptions>(builder.Configuration.GetSection("AppConfiguration"));
            // Typed client: UpdateApiClient receives its HttpClient from the factory.
            builder.Services.AddHttpClient<IUpdateApiClient, UpdateApiClient>();
            builder.Services.AddSingleton<IFileOperationService, FileOperationService>();
            builder.Services.AddTransient<IEmailService, EmailService>();
            // Transient, but the singleton hosted worker resolves it once, so a single
            // orchestrator and its email service live for the whole process.
            builder.Services.AddTransient<UpdaterOrchestrator>();
            builder.Services.AddHostedService<UpdateWorker>();

            var app = builder.Build();

            // Endpoint para checagem de saúde do serviço web
            app.MapHealthChecks("/health");

            // Executa o ciclo de vida da aplicação Worker e abre o servidor Web
            app.Run();
        }
    }
}
