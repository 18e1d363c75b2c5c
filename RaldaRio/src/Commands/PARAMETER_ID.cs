namespace RaldaRio.Commands
{
}
