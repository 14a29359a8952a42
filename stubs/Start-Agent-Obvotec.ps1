# Stand-in for the agent script: writes back each argument it got, one a line, in brackets.
foreach ($argument in $args)
{
    Write-Output "[$argument]"
}
