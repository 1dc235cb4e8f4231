/*
 * Outcome code of a process action: OK, file not found, or exception.
 */
namespace Agent.Models;

public enum StartProcessError
{
    OK,
    SVR_ERROR_FILE_NOT_FOUND,
    SVR_ERROR_EXCEPTION
}
