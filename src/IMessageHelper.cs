/*
 * Declares the message jobs: Message reports only success or failure, while SendDetailed returns a
 * MessageSendResult; both take plain text and a WhatsApp body, with optional credentials.
 */
using DraleTecCore.Enums;
using DraleTecCore.Models.ClinicSection.ClinicConfig;

namespace BeldaRex.Interfaces;

/// <summary>Sends one patient message over a chosen channel.</summary>
public interface IMessageHelper
{
    Task<bool> Message(DraleTecPostTypeEnum postType, string message, StringContent whatsappMessage, string mobile, int clinicId, string userId, MessagingCredentialsConfig? credentials = null);
    Task<MessageSendResult> SendDetailed(DraleTecPostTypeEnum postType, string message, StringContent whatsappMessage, string mobile, int clinicId, string userId, MessagingCredentialsConfig? credentials = null);
}
