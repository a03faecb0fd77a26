namespace Tripod_invasion
{
}
